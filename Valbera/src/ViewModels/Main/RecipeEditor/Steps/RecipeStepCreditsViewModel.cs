/*
 * Presents the credit cost of a recipe step and works out what the user must buy before it can
 * run. The four-argument constructor copies a cost response into reactive properties. It first
 * chains to the parameterless constructor, which wires the derived properties so the later
 * assignments flow through them: total value in USD, whether the balance falls short, and four
 * purchase states. PurchaseCommand reads those states to send the host screen to a subscription
 * page or a credits page, and InternalUriCommand opens web links. The Loading and Failure
 * factories build placeholder instances that have no host screen or cost.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Valbera.Integration.Utils;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.ViewModels.Main.SelectPlanAndRegister;
using Valbera.Theme.ReactiveUi;
using Valbera.Theme.ReactiveUi.Routing;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels.Main.RecipeEditor.Steps;

public partial class RecipeStepCreditsViewModel : ViewModelBase
{
    /// <summary>
    /// Kept from the four-argument constructor so the credits page can be opened with the same
    /// cost; stays null on factory-built instances.
    /// </summary>
    private ApiGetSolutionCostResponse.CurrencyCost? _cost;
    /// <summary>
    /// Only the four-argument constructor sets this, and PurchaseCommand needs it to navigate.
    /// </summary>
    private IRoutingScreen? _hostScreen;

    /// <summary>
    /// Placeholder shown while the cost is being fetched; it has no cost data and no host screen.
    /// </summary>
    public static RecipeStepCreditsViewModel Loading()
    {
        return new RecipeStepCreditsViewModel
               {
                   IsLoading = true
               };
    }

    public static RecipeStepCreditsViewModel Hidden()
    {
        return null!;
    }

    /// <summary>
    /// Placeholder carrying an error text for the view; all cost fields stay at their defaults.
    /// </summary>
    public static RecipeStepCreditsViewModel Failure(string message)
    {
        return new RecipeStepCreditsViewModel
               {
                   IsFailure = true,
                   FailureMessage = message
               };
    }

    /// <summary>
    /// Wires the derived properties; the other constructor chains here first so its assignments
    /// update them.
    /// </summary>
    public RecipeStepCreditsViewModel()
    {
        // Example: MinCredits 50 and CreditValueInUsd 0.01 give TotalCreditValueInUsd 0.5.
        _totalCreditValueInUsdHelper = this.WhenAnyValue(e => e.MinCredits, e => e.CreditValueInUsd)
                                           .Select(_ => MinCredits * CreditValueInUsd)
                                           .ToProperty(this, e => e.TotalCreditValueInUsd);
        // True only when the minimum cost is strictly above the balance, e.g. 50 against a balance
        // of 40; a balance of 50 counts as enough.
        _balanceIsNotEnoughHelper = this.WhenAnyValue(e => e.MinCredits, e => e.CreditBalance)
                                        .Select(_ => MinCredits > CreditBalance)
                                        .ToProperty(this, e => e.BalanceIsNotEnough);
        _balanceIsNotEnoughHelper = this.WhenAnyValue(e => e.MinCredits, e => e.CreditBalance)
                                        .Select(_ => MinCredits > CreditBalance)
                                        .ToProperty(this, e => e.BalanceIsNotEnough);
        _unitFactorWithMultiplierHelper = this.WhenAnyValue(e => e.UnitFactor, e => e.Multiplier)
                                              .Select(_ => UnitFactor * Multiplier)
                                              .ToProperty(this, e => e.UnitFactorWithMultiplier);

        // Shared trigger for the flags below; any change among these three re-evaluates all of
        // them.
        var whenAny = this.WhenAnyValue(e => e.HasSubscription, e => e.RequireSubscription, e => e.BalanceIsNotEnough);
        // With S meaning a subscription is required but missing, these four flags split S and
        // BalanceIsNotEnough into four cases, so exactly one of them is true at a time.
        _needsSubscriptionHelper = whenAny.Select(_ => !HasSubscription && RequireSubscription && !BalanceIsNotEnough).ToProperty(this, e => e.NeedsSubscription);
        _needsSubscriptionAndCreditsHelper = whenAny.Select(_ => !HasSubscription && RequireSubscription && BalanceIsNotEnough).ToProperty(this, e => e.NeedsSubscriptionAndCredits);
        _needsCreditsHelper = whenAny.Select(_ => (HasSubscription || !RequireSubscription) && BalanceIsNotEnough).ToProperty(this, e => e.NeedsCredits);
        _needsNothingHelper = whenAny.Select(_ => (HasSubscription || !RequireSubscription) && !BalanceIsNotEnough).ToProperty(this, e => e.NeedsNothing);
        // True whenever a subscription is required but missing, whatever the balance.
        _showNeedsSubscriptionHelper = whenAny.Select(_ => !HasSubscription && RequireSubscription).ToProperty(this, e => e.ShowNeedsSubscription);

        PurchaseCommand = ReactiveCommand.Create(() =>
        {
            // Any case that lacks a subscription goes to the plans page, even if credits are also
            // short; every other case goes to the credits purchase page.
            if (NeedsSubscription || NeedsSubscriptionAndCredits)
            {
                _hostScreen!.Router.Navigate.Execute(new SubscriptionsViewModel(_hostScreen!, ReasonsForShowingPlans.NotEnoughConsumptionCreditsNoBanner));
            }
            else
            {
                PaywallTelemetry.Enter("recipe_editor");
                _hostScreen!.Router.Navigate.Execute(new CreditsViewModel(_hostScreen, null, null, _cost));
            }
        });
        InternalUriCommand = ReactiveCommand.CreateFromTask<string?>(OnInternalUriCommand);
    }

    private Task OnInternalUriCommand(string? _uri)
    {
        // Does nothing in the designer so preview rendering does not open a browser.
        if (Design.IsDesignMode) return Task.CompletedTask;
        // Only links that parse to an HttpUri are opened; any other result is ignored.
        if (InternalUri.Parse(_uri) is HttpUri { } uri)
        {
            Locator.Current.GetService<IPlatformService>().OpenWebpage(uri.AbsoluteUri);
        }

        return Task.CompletedTask;
    }

    public RecipeStepCreditsViewModel(IRoutingScreen hostScreen, ApiGetSolutionCostResponse response, ApiGetSolutionCostResponse.CurrencyCost cost, Range<int> inputCount) : this()
    {
        _cost = cost;
        _hostScreen = hostScreen;
        HasSubscription = response.HasSubscription;
        RequireSubscription = _cost.RequireSubscription;

        // Cost fields are copied only for currency id 2; for any other id the instance keeps its
        // defaults apart from the subscription flags above.
        if (_cost.CreditCurrencyId == 2)
        {
            Units = _cost.Units;
            Multiplier = _cost.Multiplier;
            IsEstimate = _cost.IsEstimate;
            MinCredits = _cost.MinCredits;
            MaxCredits = _cost.MaxCredits;
            // Example: 1200 and 1200 give "1,200" under an en-US culture, while 10 and 25 give
            // "10-25" and mark the value as a range.
            if (MinCredits == MaxCredits)
            {
                Range = MinCredits.ToString("N0");
            }
            else
            {
                Range = $"{MinCredits:N0}-{MaxCredits:N0}";
                IsRange = true;
            }
            

            MaxCreditsPerNode = _cost.MaxCreditsPerNode;
            CreditBalance = _cost.CreditBalance;
            CreditCurrencyId = _cost.CreditCurrencyId;
            // The placeholder is replaced by the factor formatted to five decimals with trailing
            // zeros and any trailing dot removed: 0.25 becomes "0.25" and 3 becomes "3".
            DescriptionMarkdown =
                string.IsNullOrEmpty(_cost.DescriptionMarkdown) ? "Required credits are calculated based on the input files." : _cost.DescriptionMarkdown.Replace("%UnitFactor%", _cost.UnitFactor.ToString("N5").TrimEnd('0').TrimEnd('.'));
            if (_cost.IsEstimate)
            {
                DescriptionMarkdown += "\n\nWe don't know enough about the output from the previous step so this is an estimate.";
            }

            UnitFactor = _cost.UnitFactor;
            UnitPlural = _cost.UnitPlural;
            UnitType = _cost.UnitType;
            UnitSingular = _cost.UnitSingular;
            PricedAfter = _cost.PricedAfter;
            CreditValueInUsd = _cost.CreditValueInUsd;

            // MinCreditsPerJob stays 0 unless a job floor is set and the rounded unit cost falls
            // below the minimum. Example: 10 units × 1 × 0.5 rounds to 5, which is under a
            // MinCredits of 20, so the floor is shown.
            if (Units != null)
            {
                if (_cost.MinCreditsPerJob > 0 && Math.Round(Units.Value * Multiplier * _cost.UnitFactor) < _cost.MinCredits)
                {
                    MinCreditsPerJob = _cost.MinCreditsPerJob;
                }
            }

            // Runs after the per-job check, so a count filled in here does not affect
            // MinCreditsPerJob.
            if ((Units == null || Units == 0) && ConsumptionUnitHelpers.IsFileCountUnit((ConsumptionUnitValues)cost.UnitType) && inputCount.IsExact) //Because file counts are always exact
            {
                Units = inputCount.Min;
            }
        }
    }

    /// <summary>
    /// Set in the parameterless constructor; running it on an instance with no host screen would
    /// dereference a null screen.
    /// </summary>
    public ReactiveCommand<Unit, Unit> PurchaseCommand { get; set; }

    /// <summary>
    /// Takes the raw link string, which may be null.
    /// </summary>
    public ReactiveCommand<string?, Unit> InternalUriCommand { get; set; }

    [Reactive] public partial bool IsLoading { get; set; }

    [Reactive] public partial bool IsFailure { get; set; }

    [Reactive] public partial string FailureMessage { get; set; }

    [Reactive] public partial bool IsEstimate { get; set; }

    [Reactive] public partial bool IsRange { get; set; }

    /// <summary>
    /// Defaults used when no cost data has been copied in.
    /// </summary>
    [Reactive] public partial string UnitPlural { get; set; } = "Units";

    [Reactive] public partial string UnitSingular { get; set; } = "Unit";

    [Reactive] public partial double UnitFactor { get; set; }

    /// <summary>
    /// Null when the response gives no unit count; it may later be filled with an exact input file
    /// count.
    /// </summary>
    [Reactive] public partial long? Units { get; set; }

    /// <summary>
    /// Cast to ConsumptionUnitValues when checking for file-count units.
    /// </summary>
    [Reactive] public partial int UnitType { get; set; }

    /// <summary>
    /// Combined with UnitFactor into UnitFactorWithMultiplier and used in the per-job floor check.
    /// </summary>
    [Reactive] public partial double Multiplier { get; set; }

    [Reactive] public partial int MinCredits { get; set; }

    [Reactive] public partial int MaxCredits { get; set; }

    /// <summary>
    /// Formatted text of the credit cost: one number, or "min-max" when IsRange is true.
    /// </summary>
    [Reactive] public partial string Range { get; set; }

    [Reactive] public partial int MaxCreditsPerNode { get; set; }

    [Reactive] public partial int MinCreditsPerJob { get; set; }

    [Reactive] public partial int CreditBalance { get; set; }

    [Reactive] public partial int CreditCurrencyId { get; set; }

    [Reactive] public partial bool PricedAfter { get; set; }

    /// <summary>
    /// Markdown text for the view; any links in it are handled by InternalUriCommand.
    /// </summary>
    [Reactive] public partial string DescriptionMarkdown { get; set; }

    [Reactive] public partial double CreditValueInUsd { get; set; }

    [Reactive] public partial bool HasSubscription { get; set; }

    [Reactive] public partial bool RequireSubscription { get; set; }

    /// <summary>
    /// Derived from MinCredits and CreditValueInUsd in the parameterless constructor.
    /// </summary>
    [ObservableAsProperty(ReadOnly = false)] public partial double TotalCreditValueInUsd { get; }

    /// <summary>
    /// Derived from MinCredits and CreditBalance; it feeds the four purchase flags.
    /// </summary>
    [ObservableAsProperty(ReadOnly = false)] public partial bool BalanceIsNotEnough { get; }

    [ObservableAsProperty(ReadOnly = false)] public partial bool NeedsSubscriptionAndCredits { get; }

    [ObservableAsProperty(ReadOnly = false)] public partial bool NeedsSubscription { get; }

    /// <summary>
    /// Unlike NeedsSubscription, this stays true when credits are also short.
    /// </summary>
    [ObservableAsProperty(ReadOnly = false)] public partial bool ShowNeedsSubscription { get; }

    [ObservableAsProperty(ReadOnly = false)] public partial bool NeedsCredits { get; }

    [ObservableAsProperty(ReadOnly = false)] public partial bool NeedsNothing { get; }

    /// <summary>
    /// Example: UnitFactor 0.5 with Multiplier 2 gives 1.
    /// </summary>
    [ObservableAsProperty(ReadOnly = false)] public partial double UnitFactorWithMultiplier { get; }
}
