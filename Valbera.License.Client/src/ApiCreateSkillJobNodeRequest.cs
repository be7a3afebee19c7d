/*
 * Request to create one node of a skill job: its place in the job, the solution, skill and plugin,
 * the source and target file types, the file count and size, units and multiplier, plus the
 * client's name, version, key and optional identity strings. UpdateHash signs only RequestId,
 * ActivationId and SessionId with the secret, and IsValid checks those three in the same order, so
 * a change to either list must be made in both.
 */
using System;
using System.Text.Json.Serialization;
using Valbera.Integration.Utils;

namespace Valbera.License.Client
{
    public class ApiCreateSkillJobNodeRequest : ISignedRequest, IHasClientIdentity
    {
        /// <summary>
        /// System.Text.Json leaves each of these four identity strings out of the JSON when it is
        /// null rather than writing null.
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
        public Guid ActivationId { get; set; }
        public Guid SessionId { get; set; }
        public string Hash { get; set; }
        public int Index { get; set; }
        public int Depth { get; set; }
        public string Path { get; set; }
        public string SolutionId { get; set; }
        public string SkillId { get; set; }
        public string PluginId { get; set; }
        public string PluginVersion { get; set; }
        public string FromFileType { get; set; }
        public string ToFileType { get; set; }
        public int FileCount { get; set; }
        public double FileSizeInMb { get; set; }
        /// <summary>
        /// Nullable, so a request can go out without a unit count.
        /// </summary>
        public long? Units { get; set; }
        public double Multiplier { get; set; }
        public string ClientName { get; set; }
        public string ClientVersion { get; set; }
        public string ClientKey { get; set; }
        public string Command { get; set; }
        public bool Debug { get; set; }

        public void UpdateHash(string secret)
        {
            this.Hash = CryptUtils.HashForInput(new object[] { this.RequestId, this.ActivationId, this.SessionId }, secret);
        }

        internal bool IsValid(string secret)
        {
            return CryptUtils.ValidateInput(new object[] { this.RequestId, this.ActivationId, this.SessionId }, secret, this.Hash);
        }
    }
}
