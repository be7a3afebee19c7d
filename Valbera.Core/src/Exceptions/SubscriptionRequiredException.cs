/*
 * An exception that carries the currency cost from the license client's solution-cost response;
 * its message is the base default.
 */
using Valbera.License.Client;

namespace Valbera.Core.Exceptions
{
    public class SubscriptionRequiredException : Exception
    {
        public ApiGetSolutionCostResponse.CurrencyCost Cost { get; }

        public SubscriptionRequiredException(ApiGetSolutionCostResponse.CurrencyCost cost)
        {
            Cost = cost;
        }
    }
}
