using System;

namespace Valbera.License.Client
{
    /// <summary>
    /// Response to a create skill session request
    /// </summary>
    public class ApiCreateSkillSessionResponse : ApiResponse
    {
        /// <summary>
        /// The session ID
        /// </summary>
        public Guid SessionId { get; set; }

        /// <summary>
        /// Create a response
        /// </summary>
        public ApiCreateSkillSessionResponse(Guid activationId, Guid requestId, Guid sessionId) : base(activationId, requestId)
        {
            // Activation and request identifiers are stored by the base class; only the new
            // session identifier is kept here.
            SessionId = sessionId;
        }

        /// <summary>
        /// Create an empty response
        /// </summary>
        public ApiCreateSkillSessionResponse()
        {
        }
    }
}
