/*
 * Builds the recipe editor's summary of what a recipe or single step costs in cloud credits and
 * whether it needs a subscription, and decides how the UI shows that. FromCreditsViewModels drops
 * unusable per-step credit models, totals their maximum credits, and compares the total with the
 * first model's balance. It then constructs the summary and attaches a purchase command that opens
 * either the subscription plans or the credit purchase screen. The constructor stores the inputs
 * and calls Update, which picks wording and display flags through the nested Builder and copies
 * them onto the view model with Apply.
 */
using System;
using System.Linq;
using System.Reactive;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.ViewModels.Main.RecipeEditor.Steps;
using Valbera.ViewModels.Main.SelectPlanAndRegister;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Main.RecipeEditor;
public partial class RecipeEditorCreditSummaryViewModel : ViewModelBase
{
    #region Reactive Fields

    /// <summary>
    /// Inputs to Update; the ReactiveUI source generator turns each field into a public property
    /// that raises change notifications.
    /// </summary>
    [Reactive] private int _numberOfInputFiles;

    [Reactive]
    private int _credits;

    [Reactive]
    private bool _isEstimate;

    [Reactive]
    private bool _hasEnoughCredits;

    [Reactive]
    private bool _requireSubscription;

    [Reactive]
    private bool _hasSubscription;

    [Reactive]
    private string _skillVerb;

    [Reactive]
    private bool _isSimpleRecipe;

    /// <summary>
    /// First usable step credit model, assigned by FromCreditsViewModels.
    /// </summary>
    [Reactive] private RecipeStepCreditsViewModel _creditsViewModel;
    /// <summary>
    /// Display outputs; only Builder.Apply writes them, since the nested class can reach the
    /// private setters.
    /// </summary>
    [Reactive(SetModifier = AccessModifier.Private)] private string _prefix;
    [Reactive(SetModifier = AccessModifier.Private)] private string _suffix;
    [Reactive(SetModifier = AccessModifier.Private)] private string _toolTip;
    [Reactive(SetModifier = AccessModifier.Private)] private bool _showCoin;
    [Reactive(SetModifier = AccessModifier.Private)] private bool _gotoPlans;
    [Reactive(SetModifier = AccessModifier.Private)] private bool _showCreditsPopover;
    [Reactive(SetModifier = AccessModifier.Private)] private bool _underlined;
    [Reactive(SetModifier = AccessModifier.Private)] private string _text;

    #endregion

    public static RecipeEditorCreditSummaryViewModel? FromCreditsViewModels(RecipeStepCreditsViewModel[] creditModels,
        bool isSimple, string skillVerb, int numberOfInputFiles, IRoutingScreen hostScreen)
    {
        // Null models, failed models and models still loading are removed, so totals use only
        // finished results.
        creditModels = creditModels.Where(e => e is not (null or { IsFailure: true } or { IsLoading: true })).ToArray();

        // With no usable model left the factory returns null rather than a summary.
        if (!creditModels.Any())
            return null;

        // The aggregated cost may be null; the purchase command checks for that when choosing the
        // plans reason.
        var cost =
            Valbera.ViewModels.Main.RecipeEditor.Steps.RecipeStepCreditViewModelExtensions.AggregateToOneCurrencyCost(creditModels);

        // One step that needs a subscription is enough for the whole summary to need one; the same
        // holds for having one.
        var requireSubscription = creditModels.Any(e => e.RequireSubscription);
        var hasSubscription = creditModels.Any(e => e.HasSubscription);
        
        
        // Example: steps with 3 and 5 max credits give a cost of 8.
        var creditCost = creditModels.Sum(e => e.MaxCredits);
        // The balance comes from the first model only; with a balance of 6 and a cost of 8,
        // enoughCredits is false.
        var enoughCredits = creditModels[0].CreditBalance >= creditCost;
        
        var viewModel = new RecipeEditorCreditSummaryViewModel(creditCost, enoughCredits, requireSubscription, hasSubscription, skillVerb, isSimple, numberOfInputFiles, creditModels[0].IsEstimate);
        
        var creditView = creditModels.FirstOrDefault();

        if (creditView != null)
            viewModel.CreditsViewModel = creditView;

        // The lambda captures the local values computed above, so it keeps acting on them even if
        // the view model's properties change later.
        viewModel.PurchaseCommand = ReactiveCommand.Create(() =>
        {
            if (requireSubscription)
            {
                ReasonsForShowingPlans reason;

                // A null aggregated cost without a subscription is shown as a purchase that needs
                // both credits and a subscription.
                if (cost == null && hasSubscription == false)
                {
                    reason = ReasonsForShowingPlans.BuyingRecipeFeatureRequiringCreditsAndSubscription;
                }
                else
                {
                    reason = ReasonsForShowingPlans.UserEnteredSubscriptionPurchaseScreen;
                }
                
                hostScreen.Router
                    .Navigate.Execute(new SubscriptionsViewModel(hostScreen,reason, false, null,cost));
            }
            else
            {
                // Paywall entry is recorded only on the credits path, just before navigating.
                PaywallTelemetry.Enter("recipe_editor");
                hostScreen.Router
                    .Navigate.Execute(new CreditsViewModel(hostScreen, null, creditCost: cost));
            }
        });

        return viewModel;
    }

    public ReactiveCommand<Unit, Unit> PurchaseCommand { get; set; }

    /// <summary>
    /// Zero or negative credits go to the subscription-only branch of Update.
    /// </summary>
    public bool RequireCredits => Credits > 0;

    public RecipeEditorCreditSummaryViewModel(int credits, bool hasEnoughCredits, bool requireSubscription, bool hasSubscription, string skillVerb, bool isSimpleRecipe, int numberOfInputFiles, bool isEstimate)
    {
        this.Credits = credits;
        this.HasEnoughCredits = hasEnoughCredits;
        this.RequireSubscription = requireSubscription;
        this.HasSubscription = hasSubscription;
        this.SkillVerb = skillVerb;
        this.IsSimpleRecipe = isSimpleRecipe;
        this.NumberOfInputFiles = numberOfInputFiles;
        this.IsEstimate = isEstimate;

        Update();
    }

    /// <summary>
    /// Recomputes every display output from the current input properties; the four credit blocks
    /// below cover each combination of HasEnoughCredits and RequireSubscription, so at most one of
    /// them runs.
    /// </summary>
    public void Update()
    {
        string FormatCredits()
        {
            // Example: 1 gives "one cloud credit", 4 gives "4 cloud credits".
            return Credits == 1 ? "one cloud credit" : $"{Credits} cloud credits";
        }

        string PluralizeCredit()
        {
            return Credits == 1 ? "credit" : "credits";
        }

        string PluralizeRequire()
        {
            return Credits == 1 ? "requires" : "require";
        }

        // A null SkillVerb makes the null-conditional call yield null, which is not true, so it
        // falls through to "This step".
        string ThisSkill()
        {
            if(SkillVerb?.Contains("convert",StringComparison.OrdinalIgnoreCase) == true)
            {
                // Example: SkillVerb "Convert" with 3 input files gives "These conversions"; with
                // 1 file, "This conversion".
                if (NumberOfInputFiles > 1)
                {
                    return "These conversions";
                }
                else
                {
                    return "This conversion";
                }
            }
            else return "This step";
        }
        
        // A new builder on each call means any output a branch does not set is applied as null or
        // false, clearing what an earlier Update showed.
        var builder = Builder.Create();

        if (RequireCredits)
        {
            // If a subscription is needed and the user already has one, nothing is set here, so no
            // coin or text is shown.
            if (HasEnoughCredits && RequireSubscription)
            {
                if (!HasSubscription)
                {
                    if (IsSimpleRecipe)
                    {
                        builder.Coin(prefix: $"{ThisSkill()} {PluralizeRequire()}",
                                suffix: $"cloud {PluralizeCredit()} ✔️ and a subscription")
                            .GotoPlans();
                    }
                    else
                    {
                        builder.Coin(prefix: $"This recipe {PluralizeRequire()}",
                                suffix: $"cloud {PluralizeCredit()} ✔️ and a subscription")
                            .GotoPlans();
                    }
                }
            }

            // Coin() with no arguments clears the prefix and suffix, so only the coin shows; both
            // subscription branches give the same result.
            if (HasEnoughCredits && !RequireSubscription)
            {
                if (!HasSubscription)
                {
                    if (IsSimpleRecipe)
                    {
                        builder
                            .Coin()
                            .CreditPopover();
                    }
                    else
                    {
                        builder
                            .Coin()
                            .ToolTip($"This recipe {PluralizeRequire()} {FormatCredits()} ✔️");
                    }
                }
                else
                {
                    if (IsSimpleRecipe)
                    {
                        builder
                            .Coin()
                            .CreditPopover();
                    }
                    else
                    {
                        builder
                            .Coin()
                            .ToolTip($"This recipe {PluralizeRequire()} {FormatCredits()} ✔️");
                    }
                }
            }

            if (!HasEnoughCredits && RequireSubscription)
            {
                if (!HasSubscription)
                {
                    if (IsSimpleRecipe)
                    {
                        // Passing true underlines the popover link when the user lacks credits.
                        builder
                            .Coin(prefix: $"{ThisSkill()} {PluralizeRequire()}", suffix: $"cloud {PluralizeCredit()} and a subscription")
                            .CreditPopover(true);
                    }
                    else
                    {
                        builder
                            .Coin(prefix: $"This recipe {PluralizeRequire()}", suffix: $"cloud {PluralizeCredit()} and a subscription")
                            .GotoPlans();
                    }
                }
                else
                {
                    if (IsSimpleRecipe)
                    {
                        
                        // Here the user has the subscription, so the popover is not underlined.
                        builder
                            .Coin(prefix: $"{ThisSkill()} {PluralizeRequire()}", suffix: $"cloud {PluralizeCredit()} and a subscription ️✔️")
                            .CreditPopover();
                    }
                    else
                    {
                        builder
                            .Coin(prefix: $"This recipe {PluralizeRequire()}", suffix: $"cloud {PluralizeCredit()} and a subscription ️✔️")
                            .GotoPlans();
                    }
                }
            }

            // Not enough credits and no subscription needed: simple recipes open the popover,
            // others link to plans, whatever the subscription state.
            if (!HasEnoughCredits && !RequireSubscription)
            {
                if (!HasSubscription)
                {
                    if (IsSimpleRecipe)
                    {
                        builder
                            .Coin(prefix: $"{ThisSkill()} {PluralizeRequire()}", suffix: $"cloud {PluralizeCredit()}")
                            .CreditPopover(true);
                    }
                    else
                    {
                        builder
                            .Coin(prefix: $"This recipe {PluralizeRequire()}", suffix: $"cloud {PluralizeCredit()}")
                            .GotoPlans();
                    }
                }
                else
                {
                    if (IsSimpleRecipe)
                    {
                        builder.Coin(prefix: $"{ThisSkill()} {PluralizeRequire()}",
                                suffix: $"cloud {PluralizeCredit()}")
                            .CreditPopover(true);
                    }
                    else
                    {
                        builder
                            .Coin(prefix: $"This recipe {PluralizeRequire()}", suffix: $"cloud {PluralizeCredit()}")
                            .GotoPlans();
                    }
                }
            }
        }
        else
        {
            // With no credits required, only a missing but required subscription produces output;
            // every other case leaves the builder empty.
            if (RequireSubscription)
            {
                if (!HasSubscription)
                {
                    if (IsSimpleRecipe)
                    {
                        builder
                            .Text($"{ThisSkill()} requires a subscription")
                            .GotoPlans();
                    }
                    else
                    {
                        builder
                            .Text($"This recipe requires a subscription")
                            .GotoPlans();
                    }
                }
            }
        }

        // Copies all eight outputs onto this view model, overwriting the previous state.
        builder.Apply(this);
    }
    

    /// <summary>
    /// Collects the display outputs through chained calls; the private constructor means instances
    /// come only from Create.
    /// </summary>
    public class Builder
    {
        private string _prefix;
        private string _suffix;
        private string _toolTip;
        private bool _showCoin;
        private bool _showCreditPopover;
        private bool _gotoPlans;
        private bool _underlined;
        private string _text;


        public static Builder Create()
        {
            return new Builder();
        }

        /// <summary>
        /// Every output is assigned, including nulls and false values for parts no call set.
        /// </summary>
        public void Apply(RecipeEditorCreditSummaryViewModel viewModel)
        {
            viewModel.Prefix = _prefix;
            viewModel.Suffix = _suffix;
            viewModel.ToolTip = _toolTip;
            viewModel.ShowCoin = _showCoin;
            viewModel.GotoPlans = _gotoPlans;
            viewModel.ShowCreditsPopover = _showCreditPopover;
            viewModel.Underlined = _underlined;
            viewModel.Text = _text;
        }

        private Builder()
        {
        }

        /// <summary>
        /// Each call replaces both texts, so arguments that are left out reset them to null.
        /// </summary>
        public Builder Coin(string prefix = null, string suffix = null)
        {
            _showCoin = true;
            _prefix = prefix;
            _suffix = suffix;
            return this;
        }

        public Builder ToolTip(string text)
        {
            _toolTip = text;
            return this;
        }

        public Builder Text(string text)
        {
            _text = text;
            return this;
        }

        /// <summary>
        /// GotoPlans and CreditPopover both write _underlined, so the last one called decides;
        /// GotoPlans followed by CreditPopover() ends up not underlined.
        /// </summary>
        public Builder GotoPlans()
        {
            _underlined = true;
            _gotoPlans = true;
            return this;
        }

        public Builder CreditPopover(bool underlined = false)
        {
            // Defaults to false, so a plain CreditPopover() removes any underline set earlier.
            _underlined = underlined;
            _showCreditPopover = true;
            return this;
        }
    }
}
