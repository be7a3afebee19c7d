using System;
using System.Text.Json.Serialization;

namespace Valbera.License.Client
{
    /// <summary>
    /// Asks the service to mail a confirm code that ties this machine's activation to an account.
    /// </summary>
    public sealed class ApiCliLoginRequest : ISignedRequest, IHasClientIdentity
    {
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
        public string Email { get; set; }
        public Guid RequestId { get; set; }
        public string Hash { get; set; }
    }
}
