/*
 * Reports a node's State by NodeId within SessionId, with failure message and file, output file
 * type and optional duration. The hash covers RequestId, ActivationId, SessionId, NodeId and
 * State; the failure details, type and duration are outside it. UpdateHash and IsValid list them
 * identically.
 */
using System;
using Valbera.Integration.Utils;

namespace Valbera.License.Client
{
    public class ApiReportSkillJobNodeRequest : ISignedRequest
    {
        public Guid ActivationId { get; set; }
        public Guid RequestId { get; set; }
        public Guid SessionId { get; set; }
        public int NodeId { get; set; }
        public string Hash { get; set; }
        public int State { get; set; }
        public string FailedMessage { get; set; }
        public string FailedFile { get; set; }
        public string ToFileType { get; set; }
        public long? Duration { get; set; }

        public void UpdateHash(string secret)
        {
            this.Hash = CryptUtils.HashForInput(new object[] { this.RequestId, this.ActivationId, this.SessionId, this.NodeId, this.State }, secret);
        }

        internal bool IsValid(string secret)
        {
            return CryptUtils.ValidateInput(new object[] { this.RequestId, this.ActivationId, this.SessionId, this.NodeId, this.State }, secret, this.Hash);
        }
    }
}
