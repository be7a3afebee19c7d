/*
 * Extends ApiResponse with the NodeId of a created node; the empty constructor leaves every field
 * at its default for setters to fill.
 */
using System;

namespace Valbera.License.Client
{
    public class ApiCreateSkillJobNodeResponse : ApiResponse
    {
        public int NodeId { get; set; }

        public ApiCreateSkillJobNodeResponse(Guid activationId, Guid requestId, int nodeId)
            : base(activationId, requestId)
        {
            this.NodeId = nodeId;
        }

        public ApiCreateSkillJobNodeResponse()
        {
        }
    }
}
