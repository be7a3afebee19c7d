/*
 * Device registration request carrying the email, license key, machine fingerprint, user agent,
 * machine name, client key and optional client identity strings. UpdateHash signs Email,
 * LicenseKey, FingerPrint, UserAgent and RequestId with the secret, and IsValid checks those five
 * in that same order. MachineName, ClientKey and the identity strings are outside the hash, so
 * they can change without IsValid failing.
 */
using System;
using Valbera.Integration.Utils;

namespace Valbera.License.Client
{
    public class ApiRegisterRequest : ISignedRequest, IHasClientIdentity
    {
        /// <summary>
        /// Spelled out in full since this file has no using for System.Text.Json.Serialization;
        /// each of these four strings is left out of the JSON when null.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string Surface { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string Channel { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string Agent { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string AgentSource { get; set; }

        public string Email { get; set; }
        public Guid LicenseKey { get; set; }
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
                    this.Email,
                    this.LicenseKey,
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
                    this.Email,
                    this.LicenseKey,
                    this.FingerPrint,
                    this.UserAgent,
                    this.RequestId
                },
                secret,
                this.Hash);
        }
    }
}
