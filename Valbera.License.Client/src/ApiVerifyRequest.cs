/*
 * Verification request for an existing activation, sent with the machine fingerprint, user agent,
 * machine name, client key and optional client identity strings. UpdateHash signs ActivationId,
 * FingerPrint, UserAgent and RequestId with the secret, and IsValid checks those four in that same
 * order. MachineName, ClientKey and the identity strings are outside the hash, so they can change
 * without IsValid failing.
 */
using System;
using System.Text.Json.Serialization;
using Valbera.Integration.Utils;

namespace Valbera.License.Client
{
    public class ApiVerifyRequest : ISignedRequest, IHasClientIdentity
    {
        /// <summary>
        /// Each of these four strings is dropped from the JSON when null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Surface { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Channel { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Agent { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string AgentSource { get; set; }

        public Guid ActivationId { get; set; }
        public string FingerPrint { get; set; }
        public string UserAgent { get; set; }
        public string MachineName { get; set; }
        public Guid RequestId { get; set; }
        public string Hash { get; set; }
        public string ClientKey { get; set; }

        public void UpdateHash(string secret)
        {
            this.Hash = CryptUtils.HashForInput(
                new object[]
                {
                    this.ActivationId,
                    this.FingerPrint,
                    this.UserAgent,
                    this.RequestId
                },
                secret);
        }

        internal bool IsValid(string secret)
        {
            return CryptUtils.ValidateInput(
                new object[]
                {
                    this.ActivationId,
                    this.FingerPrint,
                    this.UserAgent,
                    this.RequestId
                },
                secret,
                this.Hash);
        }
    }
}
