/*
 * Carries only the ActivationId whose credit balance is asked for.
 */
using System;

namespace Valbera.License.Client
{
    public class ApiGetCreditBalanceRequest
    {
        public Guid ActivationId { get; set; }
    }
}
