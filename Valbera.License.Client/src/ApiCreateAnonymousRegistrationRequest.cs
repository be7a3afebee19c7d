/*
 * Holds the JSON body of the call that makes an activation without an account: the identity fields
 * WithIdentity fills, then the request id and hash, and the client and machine details. It carries
 * no ActivationId.
 */
using System;
using System.Text.Json.Serialization;

namespace Valbera.License.Client
{
    /// <summary>
    /// Asks for a new activation without an account; signed over RequestId by ISignedRequest.
    /// </summary>
    public class ApiCreateAnonymousRegistrationRequest : ISignedRequest, IHasClientIdentity
    {
        /// <summary>
        /// Left out of the JSON while null, so a request built without an identity sends none of
        /// these four fields.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Surface { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Channel { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Agent { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string AgentSource { get; set; }

        public Guid RequestId { get; set; }
        public string Hash { get; set; }
        public string ClientKey { get; set; }
        public string ClientName { get; set; }
        public string FingerPrint { get; set; }
        public string MachineName { get; set; }
        public string UserAgent { get; set; }
    }
}
