/*
 * Keeps one process-wide paywall trigger label and attaches it to user-category telemetry events,
 * along with product keys, a credit count and a combined USD price. Callers set the trigger with
 * Enter, either as a raw string or by mapping a plans reason, and Track reads it when each event
 * is sent. The label lives in a single static field, so the most recent Enter applies to every
 * later Track until it is replaced.
 */
using Valbera.Core.Telemetry;
using Valbera.License.Client;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

public static class PaywallTelemetry
{
    public static class Triggers
    {
        public const string NotEnoughCredits = "not_enough_credits";
        public const string NotEnoughCloudCredits = "not_enough_cloud_credits";
        public const string MoreThanOneNotAllowed = "more_than_one_not_allowed";
        public const string UnlimitedSkillCreditLimit = "unlimited_skill_credit_limit";
        public const string SubscriptionRequired = "subscription_required";
        public const string ExitPitch = "exit_pitch";
        public const string Banner = "banner";
        public const string Menu = "menu";
        public const string Billing = "billing";
        public const string Settings = "settings";
        public const string RecipeEditor = "recipe_editor";
        public const string PlansPage = "plans_page";
        public const string Unknown = "unknown";
    }

    /// <summary>
    /// Null means no trigger has been set, and Trigger then reports "unknown".
    /// </summary>
    private static string? _trigger;

    public static string Trigger => _trigger ?? Triggers.Unknown;

    /// <summary>
    /// Passing null clears the trigger back to "unknown", unlike the reason overload below.
    /// </summary>
    public static void Enter(string? trigger) => _trigger = trigger;

    public static void Enter(ReasonsForShowingPlans reason)
    {
        var trigger = ForReason(reason);
        // Reasons without a mapping leave the previous trigger in place rather than clearing it.
        if (trigger is not null)
        {
            _trigger = trigger;
        }
    }

    /// <summary>
    /// The banner and no-banner variants of a reason share one trigger; any other reason yields
    /// null.
    /// </summary>
    public static string? ForReason(ReasonsForShowingPlans reason) => reason switch
    {
        ReasonsForShowingPlans.NotEnoughConversionCredits or ReasonsForShowingPlans.NotEnoughConversionCreditsNoBanner => Triggers.NotEnoughCredits,
        ReasonsForShowingPlans.NotEnoughConsumptionCredits or ReasonsForShowingPlans.NotEnoughConsumptionCreditsNoBanner => Triggers.NotEnoughCloudCredits,
        ReasonsForShowingPlans.NotAllowedToConvertMoreThanOne => Triggers.MoreThanOneNotAllowed,
        ReasonsForShowingPlans.UnlimitedSkillJobCreditLimit => Triggers.UnlimitedSkillCreditLimit,
        ReasonsForShowingPlans.SubscriptionRequiredNoBanner or ReasonsForShowingPlans.SubscriptionRequired => Triggers.SubscriptionRequired,
        _ => null
    };

    public static void Track(ITelemetryService telemetry, string eventName, ApiGetProductsResponse.Product? product = null, ApiGetProductsResponse.Product? creditProduct = null, IDictionary<string, string>? extra = null)
    {
        var properties = new Dictionary<string, string>
        {
            ["trigger"] = Trigger
        };
        var metrics = new Dictionary<string, double>();

        if (product is not null)
        {
            properties["product_id"] = product.Key;
        }

        if (creditProduct is not null)
        {
            properties["credit_product_id"] = creditProduct.Key;
            // The credits metric is only recorded when a credit bundle is part of the event.
            metrics["credits"] = creditProduct.Credits;
        }

        // For example, a 9.99 plan plus a 5.00 bundle gives a price of 14.99; if both are absent
        // or free, neither price nor currency is sent.
        var amount = (product?.PriceInUsd ?? 0) + (creditProduct?.PriceInUsd ?? 0);
        if (amount > 0)
        {
            metrics["price"] = amount;
            properties["currency"] = "USD";
        }

        if (extra is not null)
        {
            // These entries are applied last, so they overwrite keys of the same name, including
            // "trigger" and "product_id".
            foreach (var keyValue in extra)
            {
                properties[keyValue.Key] = keyValue.Value;
            }
        }

        telemetry.TrackEvent(eventName, TelemetryCategory.User, properties, metrics);
    }
}
