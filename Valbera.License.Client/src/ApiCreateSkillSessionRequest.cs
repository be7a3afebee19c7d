using Valbera.Integration.Utils;
using System;

namespace Valbera.License.Client
{
    /// <summary>
    /// A request to reserve a session for a Skill transation such as export
    /// Has a hash of the request data and activation ID for verification 
    /// </summary>
    public class ApiCreateSkillSessionRequest
    {
        /// <summary>
        /// Identifies this request; it is one of the two values covered by Hash, so changing it
        /// after UpdateHash makes IsValid fail.
        /// </summary>
        public Guid RequestId { get; set; }

        /// <summary>
        /// The second value covered by Hash, in the same order as RequestId.
        /// </summary>
        public Guid ActivationId { get; set; }

        public string Hash { get; set; }

        /// <summary>
        /// The valbera command that intitiated the session
        /// </summary>
        public string Command { get; set; }

        /// <summary>
        /// If true, indicates that this is a debug session
        /// </summary>
        public bool IsDebug { get; set; }

        /// <summary>
        /// Parent client name - e.g. Azure or Internal etc.
        /// </summary>
        public string ClientName { get; set; }

        /// <summary>
        /// The version of the client
        /// </summary>
        public string ClientVersion { get; set; }

        /// <summary>
        /// Update the hash of this request to include a computed value of 
        /// the RequestId and ActivationId using the specified secret
        /// </summary>
        public void UpdateHash(string secret)
        {
            // Only RequestId and ActivationId are hashed, in that order; Command, IsDebug and
            // client details can change without affecting validation.
            Hash = CryptUtils.HashForInput(new[]
               {
                   (object) RequestId,
                   ActivationId
               },
               secret);
        }

        /// <summary>
        /// Verify whether this request is valid - impacted by a hash wof activaiton id and request id
        /// </summary>
        internal bool IsValid(string secret)
        {
            // Recomputes over the same two values in the same order as UpdateHash and compares
            // with Hash, so both sides need the same secret.
            return CryptUtils.ValidateInput(new[]{
                        (object) RequestId,
                        ActivationId

                    },
                        secret,
                        Hash);
        }
    }
}
