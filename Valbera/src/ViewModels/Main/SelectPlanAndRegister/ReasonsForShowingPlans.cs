namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

/// <summary>
/// Why the plans screen is shown; picks its explanation and the paywall telemetry trigger.
/// </summary>
public enum ReasonsForShowingPlans
{
    None,
    UserEnteredSubscriptionPurchaseScreen,
    NotAllowedToConvertMoreThanOne,
    UnlimitedSkillJobCreditLimit,
    NotEnoughConversionCredits,
    NotEnoughConversionCreditsNoBanner,
    NotEnoughConsumptionCredits,
    NotEnoughConsumptionCreditsNoBanner,
    NotEnoughRemoteProcessingCredits,
    SubscriptionRequired,
    SubscriptionRequiredNoBanner,
    BuyingRecipeFeatureRequiringCreditsAndSubscription
}
