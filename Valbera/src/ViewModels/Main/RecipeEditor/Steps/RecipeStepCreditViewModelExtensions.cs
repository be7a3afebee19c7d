using System.Linq;
using Valbera.License.Client;

namespace Valbera.ViewModels.Main.RecipeEditor.Steps;

public static class RecipeStepCreditViewModelExtensions
{
    /// <summary>
    /// The steps' costs summed into one cost in their credit currency; null when the steps are
    /// priced in more than one currency. The balance, value and description are the first step's.
    /// </summary>
    public static ApiGetSolutionCostResponse.CurrencyCost? AggregateToOneCurrencyCost(this RecipeStepCreditsViewModel[] steps)
    {
        if (steps.Length == 0 || steps.Select(e => e.CreditCurrencyId).Distinct().Count() > 1)
            return null;

        var first = steps[0];
        return new ApiGetSolutionCostResponse.CurrencyCost
        {
            IsEstimate = steps.Any(e => e.IsEstimate),
            MinCredits = steps.Sum(e => e.MinCredits),
            MaxCredits = steps.Sum(e => e.MaxCredits),
            MinCreditsPerJob = steps.Sum(e => e.MinCreditsPerJob),
            MaxCreditsPerNode = steps.Max(e => e.MaxCreditsPerNode),
            CreditBalance = first.CreditBalance,
            CreditCurrencyId = first.CreditCurrencyId,
            CreditValueInUsd = first.CreditValueInUsd,
            DescriptionMarkdown = first.DescriptionMarkdown,
        };
    }
}
