/*
 * Billing request signed over ActivationId and RequestId with the secret, so UpdateHash must run
 * after both are set or Hash no longer matches them.
 */
using System;
using Valbera.Integration.Utils;

namespace Valbera.License.Client
{
    public class ApiBillingRequest : ISignedRequest
    {
        public Guid ActivationId { get; set; }
        public Guid RequestId { get; set; }
        public string Hash { get; set; }

        public void UpdateHash(string secret)
        {
            this.Hash = CryptUtils.HashForInput(new object[] { this.ActivationId, this.RequestId }, secret);
        }
    }
}
