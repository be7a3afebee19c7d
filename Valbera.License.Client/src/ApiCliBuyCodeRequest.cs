/*
 * Holds the JSON body of the buy-code call: four identity fields that WithIdentity fills from a
 * ClientIdentity, then the activation, the fingerprint, and the request id with its hash.
 */
using System;
using System.Text.Json.Serialization;

namespace Valbera.License.Client
{
    /// <summary>
    /// Asks for a short-lived code and URL to buy a plan for this machine's activation.
    /// </summary>
    public sealed class ApiCliBuyCodeRequest : ISignedRequest, IHasClientIdentity
    {
        /// <summary>
        /// Left out of the JSON while null, as it is when WithIdentity got no identity; the same
        /// holds for the next three properties.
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
        public Guid RequestId { get; set; }
        public string Hash { get; set; }
    }
}
