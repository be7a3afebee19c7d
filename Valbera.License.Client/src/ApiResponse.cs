/*
 * Base for API replies, holding the ActivationId and RequestId they answer.
 */
using System;
using Valbera.Integration.Utils;

namespace Valbera.License.Client
{
    public class ApiResponse
    {
        public ApiResponse()
        {
        }

        public ApiResponse(Guid activationId, Guid requestId)
        {
            this.ActivationId = activationId;
            this.RequestId = requestId;
        }

        public Guid ActivationId { get; set; }
        public Guid RequestId { get; set; }

        /// <summary>
        /// Hashes the reply's own ActivationId and RequestId, then validates that hash against
        /// ActivationId with the caller's requestId, so the result turns on the two request ids
        /// matching.
        /// </summary>
        public bool IsValid(Guid requestId, string secret)
        {
            var hash = CryptUtils.HashForInput(
                new object[] { this.ActivationId, this.RequestId },
                secret);

            return CryptUtils.ValidateInput(
                new object[] { this.ActivationId, requestId },
                secret,
                hash);
        }
    }
}
