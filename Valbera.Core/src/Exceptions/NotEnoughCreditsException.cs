/*
 * An exception that carries a currency cost from the license client's solution-cost response,
 * exposed read-only through Cost.
 */
using System;
using Valbera.License.Client;

namespace Valbera.Core.Exceptions
{
    public class NotEnoughCreditsException : Exception
    {
        public ApiGetSolutionCostResponse.CurrencyCost Cost { get; }

        public NotEnoughCreditsException(ApiGetSolutionCostResponse.CurrencyCost cost)
        {
            Cost = cost;
        }
    }
}
