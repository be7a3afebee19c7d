/*
 * Drives a plan-selection screen that loads subscription products from the license service, turns
 * them into plan properties and display strings, and routes the user onward to register, purchase
 * or buy credits. The parameterless constructor runs first and resolves the services, then the
 * main constructor records the entry reason, builds the commands and, on each activation, wires
 * reactive pipelines. Every pipeline shares one product fetch; the two product properties of a
 * plan plus the yearly toggle feed its price, discount and credit strings. Chosen plans are handed
 * to the next view model together with the banner id and the credit cost.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Avalonia.Controls;
using Valbera.Core.Activations;
using Valbera.Core.Telemetry;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Utils;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

public partial class SubscriptionsViewModel: ViewModelBase, IRoutingViewModel {
    /// <summary>
    /// Cost passed in by the caller; it is only read when a paid plan is chosen, both to pick the
    /// next screen and to forward to the credits view.
    /// </summary>
    private readonly ApiGetSolutionCostResponse.CurrencyCost _creditCost;
    [Locate]
    private readonly IPlatformService _platformService;
    [Locate]
    private readonly IActivationService _activationService;
    [Locate]
    private readonly ITelemetryService _telemetryService;
    [Locate]
    private readonly ILicenseService _licenseService;
    [Locate]
    private readonly IMessageBoxService _messageBoxService;
    /// <summary>
    /// Read by IsFreePlanEnough to pick the message shown when the free plan is refused.
    /// </summary>
    [Reactive]
    private ReasonsForShowingPlans _reasonForShowingPlans;

    /// <summary>
    /// Carried forward to the register, credits and purchase view models so they receive the same
    /// banner id.
    /// </summary>
    public Guid? BannerViewId { get; set; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial bool IsLoaded { get; }
    [ObservableAsProperty(ReadOnly = false)]
    public partial Subscription? FreeProduct { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial Subscription? Personal1MProduct { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial Subscription? Personal1YrProduct { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial Subscription? Professional1MProduct { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial Subscription? Professional1YrProduct { get; }

    /// <summary>
    /// Chooses between the yearly and monthly product when a paid plan is started, and flips every
    /// price, credit and period string.
    /// </summary>
    [Reactive]
    private bool _isYearly;

    [ObservableAsProperty(ReadOnly = false)]
    public partial string? PersonalYearlyDiscount { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial string? PersonalMonthlyPrice { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial string? PersonalConsumptionCredits { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial string? ProfessionalYearlyDiscount { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial string? ProfessionalMonthlyPrice { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial string? ProfessionalConsumptionCredits { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial string? MonthlyOrYearly { get; }

    [Reactive]
    public partial ReactiveCommand<Unit, Unit> BackCommand { get; set; }

    [Reactive]
    public partial ReactiveCommand<Unit, Unit> RestorePreviousPurchaseCommand { get; set; }

    [Reactive]
    public partial ReactiveCommand<Unit, Unit> ShowFaqCommand { get; set; }

    [Reactive]
    public partial ReactiveCommand<Unit, Unit> StartFreePlanCommand { get; set; }

    [Reactive]
    public partial ReactiveCommand<Unit, Unit> StartPurchasePersonalPlanCommand { get; set; }

    [Reactive]
    public partial ReactiveCommand<Unit, Unit> StartPurchaseProfessionalPlanCommand { get; set; }
    [Reactive]
    public partial ReactiveCommand<Unit, Unit> PurchaseConsumptionCreditsCommand { get; set; }
    public bool ShowPurchaseConsumptionCredits { get; set; }

    public bool RetrySkill { get; init; }

    public SubscriptionsViewModel(IRoutingScreen hostScreen, ReasonsForShowingPlans reason = ReasonsForShowingPlans.None, bool retrySkill = false, Guid? bannerViewId = null, ApiGetSolutionCostResponse.CurrencyCost? creditCost = null): this() {
        _creditCost = creditCost;
        RetrySkill = retrySkill;
        BannerViewId = bannerViewId;
        HostScreen = hostScreen;
        ReasonForShowingPlans = reason;
        PaywallTelemetry.Enter(reason);
        var activeProduct = _activationService.Current?.CurrentProduct;
        // False when there is no current activation or product, and for the FREE and ANONYMOUS
        // keys; true for any other product key.
        ShowPurchaseConsumptionCredits = activeProduct is { Key: not "FREE" and not "ANONYMOUS" };

        // Exceptions thrown while navigating back are shown in a message box instead of escaping
        // the command.
        BackCommand = ReactiveCommand.Create(() => {
            try {
                HostScreen.Router.NavigateBack.Execute();
            } catch (Exception e) {
                _messageBoxService.ShowException(e);
            }
        });

        RestorePreviousPurchaseCommand = ReactiveCommand.Create(() => {
            HostScreen.Router.Navigate.Execute(new RestoreViewModel(HostScreen));
        });

        ShowFaqCommand = ReactiveCommand.Create(() => {
            _platformService.OpenPurchase();
        });
        PurchaseConsumptionCreditsCommand = ReactiveCommand.Create(OnPurchaseConsumptionCredits);

        // The free plan goes ahead only when IsFreePlanEnough reports no blocking reason; a
        // non-anonymous current activation finishes directly, while an anonymous or missing
        // activation must register first.
        StartFreePlanCommand = ReactiveCommand.CreateFromTask(async () => {
            var enough = await IsFreePlanEnough();
            if (enough) {
                PaywallTelemetry.Track(_telemetryService, "plan_selected", FreeProduct?.Product, extra: new Dictionary<string, string> { ["plan"] = "free" });
                if (_activationService.Current is { IsAnonymous: false }) {
                    HostScreen.Router.Navigate.Execute(new CompletedViewModel(this.HostScreen));
                } else {
                    HostScreen.Router.Navigate.Execute(new RegisterViewModel(this.HostScreen) { BannerViewId = BannerViewId });
                }
            }
        });

        // Uses the constructor's reason parameter rather than the property. For either
        // credit-shortage reason, a null credit cost or one whose currency id is not 1 sends the
        // user to the credits view; every other case goes straight to purchase.
        void StartPurchasePlan(Subscription? subscription) {
            PaywallTelemetry.Track(_telemetryService, "plan_selected", subscription?.Product, extra: new Dictionary<string, string> { ["plan"] = "paid", ["billing"] = IsYearly ? "yearly" : "monthly" });
            // The pattern check binds before &&, so this reads as (reason is either shortage
            // value) && (currency id != 1); with _creditCost null the comparison is null != 1,
            // which is true.
            if (reason is ReasonsForShowingPlans.NotEnoughConversionCredits or ReasonsForShowingPlans.NotEnoughConversionCreditsNoBanner && _creditCost?.CreditCurrencyId != 1) {
                HostScreen.Router.Navigate.Execute(new CreditsViewModel(HostScreen, subscription.Product, BannerViewId, _creditCost));
                return;
            }

            HostScreen.Router.Navigate.Execute(new PurchaseViewModel(this.HostScreen, subscription.Product, null, BannerViewId));
        }

        // The yearly toggle decides which of the two products for the plan is passed on.
        StartPurchasePersonalPlanCommand = ReactiveCommand.Create(() => StartPurchasePlan(IsYearly ? Personal1YrProduct : Personal1MProduct));
        StartPurchaseProfessionalPlanCommand = ReactiveCommand.Create(() => StartPurchasePlan(IsYearly ? Professional1YrProduct : Professional1MProduct));

        // Pipelines are rebuilt on each activation and torn down through the disposables on
        // deactivation, so the products are fetched again every time the view is shown.
        this.WhenActivated((disposables) => {
            // The service call starts once here; the task-backed observable hands every subscriber
            // the same result, and SelectMany flattens the list so each product is emitted singly.
            var productsTask = _licenseService.GetSubscriptionProductsAsync().ToObservable().SelectMany((e) => e.Products);
            // SingleAsync makes this property fail unless exactly one FREE product arrives,
            // whereas the other plans take whichever matching product comes last.
            _freeProductHelper = productsTask.Where(e => e.Key == "FREE").Select(Convert).SingleAsync().ToProperty(this, e => e.FreeProduct, deferSubscription: false).DisposeWith(disposables);
            _personal1MProductHelper = productsTask.Where(e => e.Key == "PERSONAL_1M_UNLIMITED").Select(Convert).ToProperty(this, e => e.Personal1MProduct, deferSubscription: false).DisposeWith(disposables);
            _personal1YrProductHelper = productsTask.Where(e => e.Key == "PERSONAL_1YR_UNLIMITED").Select(Convert).ToProperty(this, e => e.Personal1YrProduct, deferSubscription: false).DisposeWith(disposables);
            _professional1MProductHelper = productsTask.Where(e => e.Key == "PROFESSIONAL_1M_UNLIMITED").Select(Convert).ToProperty(this, e => e.Professional1MProduct, deferSubscription: false).DisposeWith(disposables);
            _professional1YrProductHelper = productsTask.Where(e => e.Key == "PROFESSIONAL_1YR_UNLIMITED").Select(Convert).ToProperty(this, e => e.Professional1YrProduct, deferSubscription: false).DisposeWith(disposables);

            // Emits only after both products are known. Example: monthly 10 and yearly 96 give 96
            // / 10 / 12 = 0.8, then (1 - 0.8) * 100 = 20, shown as "-20%".
            _personalYearlyDiscountHelper = this.WhenAnyValue(e => e.Personal1MProduct, e => e.Personal1YrProduct, e => e.IsYearly).Where(x => x is { Property1: not null, Property2: not null }).Select(e => "-"+Math.Round((1 - (Personal1YrProduct!.PriceInUsd / Personal1MProduct!.PriceInUsd / 12)) * 100, 0)+"%").ToProperty(this, e => e.PersonalYearlyDiscount, deferSubscription: false).DisposeWith(disposables);
            _professionalYearlyDiscountHelper = this.WhenAnyValue(e => e.Professional1MProduct, e => e.Professional1YrProduct, e => e.IsYearly).Where(x => x is { Property1: not null, Property2: not null }).Select(e => "-"+Math.Round((1 - (Professional1YrProduct!.PriceInUsd / Professional1MProduct!.PriceInUsd / 12)) * 100, 0)+"%").ToProperty(this, e => e.ProfessionalYearlyDiscount, deferSubscription: false).DisposeWith(disposables);

            // Yearly mode shows the yearly price spread over twelve months. Example: 96 / 12 = 8
            // is formatted "8.00" and trimmed to "8", while 9.5 stays "9.50". The trim only
            // matches a literal ".00", so this depends on the culture using a dot separator.
            _personalMonthlyPriceHelper = this.WhenAnyValue(e => e.Personal1MProduct, e => e.Personal1YrProduct, e => e.IsYearly).Where(x => x is { Property1: not null, Property2: not null }).Select(e => Math.Round((IsYearly ? Personal1YrProduct!.PriceInUsd / 12 : Personal1MProduct!.PriceInUsd), 2).ToString("N2")).Select(x => x.Replace(".00", "")).ToProperty(this, e => e.PersonalMonthlyPrice, deferSubscription: false).DisposeWith(disposables);
            _professionalMonthlyPriceHelper = this.WhenAnyValue(e => e.Professional1MProduct, e => e.Professional1YrProduct, e => e.IsYearly).Where(x => x is { Property1: not null, Property2: not null }).Select(e => Math.Round((IsYearly ? Professional1YrProduct!.PriceInUsd / 12 : Professional1MProduct!.PriceInUsd), 2).ToString("N2")).Select(x => x.Replace(".00", "")).ToProperty(this, e => e.ProfessionalMonthlyPrice, deferSubscription: false).DisposeWith(disposables);

            // Period suffix shown next to the price.
            _monthlyOrYearlyHelper = this.WhenAnyValue(e => e.IsYearly).Select(e => e ? "/year" : "/month").ToProperty(this, e => e.MonthlyOrYearly, deferSubscription: false).DisposeWith(disposables);

            // Zero recurring credits are shown as "-"; other amounts use N0, so 5000 becomes
            // "5,000" in a culture that groups with commas.
            _personalConsumptionCreditsHelper = this.WhenAnyValue(e => e.Personal1MProduct, e => e.Personal1YrProduct, e => e.IsYearly).Where(x => x is { Property1: not null, Property2: not null }).Select(e => IsYearly ? Personal1YrProduct!.RecurringConsumptionCredits : Personal1MProduct!.RecurringConsumptionCredits).Select(e => e == 0 ? "-":e.ToString("N0")).ToProperty(this, e => e.PersonalConsumptionCredits, deferSubscription: false).DisposeWith(disposables);
            _professionalConsumptionCreditsHelper = this.WhenAnyValue(e => e.Professional1MProduct, e => e.Professional1YrProduct, e => e.IsYearly).Where(x => x is { Property1: not null, Property2: not null }).Select(e => IsYearly ? Professional1YrProduct!.RecurringConsumptionCredits : Professional1MProduct!.RecurringConsumptionCredits).Select(e => e == 0 ? "-":e.ToString("N0")).ToProperty(this, e => e.ProfessionalConsumptionCredits, deferSubscription: false).DisposeWith(disposables);

            // Turns true when the first product arrives; an empty product list leaves it false.
            _isLoadedHelper = productsTask.Take(1).Select(_ => true).ToProperty(this, (e) => e.IsLoaded, deferSubscription: false).DisposeWith(disposables);
        });
    }

    /// <summary>
    /// Opens the credits view without a product, banner id or cost.
    /// </summary>
    private void OnPurchaseConsumptionCredits() {
        HostScreen.Router.Navigate.Execute(new CreditsViewModel(this.HostScreen));
    }

    public string? UrlPathSegment { get; }
    public IRoutingScreen HostScreen { get; }

    /// <summary>
    /// Copies the API product into a Subscription and keeps the original in Product, because the
    /// purchase and credits views need it.
    /// </summary>
    public static Subscription Convert(Valbera.License.Client.ApiGetProductsResponse.Product product) {
        var sub = new Subscription {
            Unlimited = product.Unlimited,
            PriceInUsd = product.PriceInUsd,
            Name = product.Name,
            CreditCurrencyId = product.CreditCurrencyId,
            PurchaseUrl = product.PurchaseUrl,
            FileTypes = product.FileTypes,
            Skills = product.Skills,
            Devices = product.Devices,

            Product = product,
        };
        // RecurringCredits fills only one field, chosen by the currency id; for any id other than
        // 1 or 2 both credit fields keep their defaults.
        if (sub.CreditCurrencyId == 2) {
            sub.RecurringConsumptionCredits = product.RecurringCredits;
        } else if (sub.CreditCurrencyId == 1) {
            sub.RecurringJobCredits = product.RecurringCredits;
        }

        return sub;
    }

    /// <summary>
    /// Run first by the main constructor through this(). Outside the designer it resolves each
    /// service from Splat; in design mode the services stay null.
    /// </summary>
    public SubscriptionsViewModel() {
        if (!Design.IsDesignMode) {
            _platformService = Locator.Current.GetService<IPlatformService>()!;
            _activationService = Locator.Current.GetService<IActivationService>()!;
            _telemetryService = Locator.Current.GetService<ITelemetryService>()!;
            _licenseService = Locator.Current.GetService<ILicenseService>()!;
            _messageBoxService = Locator.Current.GetService<IMessageBoxService>()!;
        }
    }

    /// <summary>
    /// Returns true only when the current reason maps to no message; otherwise it awaits an info
    /// box and returns false so the caller stops. With a credit-shortage reason, anonymous users
    /// get no message and may continue on the free plan.
    /// </summary>
    private async Task<bool> IsFreePlanEnough() {
        var anonymous = _activationService.IsAnonymous;
        var message = ReasonForShowingPlans switch {
            ReasonsForShowingPlans.None => null,
            ReasonsForShowingPlans.NotAllowedToConvertMoreThanOne => "With the free plan you can only convert one file at a time. Select a paid plan to convert files in bulk.",
            ReasonsForShowingPlans.UnlimitedSkillJobCreditLimit => "Your current recipe has one or more steps that are not covered by the free plan. Please choose a paid plan to continue.",
            ReasonsForShowingPlans.NotEnoughConversionCredits or ReasonsForShowingPlans.NotEnoughConversionCreditsNoBanner => anonymous ? null : 
                "You have reached the limit for free file conversions. " +
                "To continue converting files without restrictions, please select a paid plan for unlimited access.",
            ReasonsForShowingPlans.SubscriptionRequired => "AI skills run on your computer and are included in every paid plan. Choose a plan to continue.",
            ReasonsForShowingPlans.SubscriptionRequiredNoBanner => "Your current recipe has one or more steps that are not covered by the free plan. Please choose a paid plan to continue.",
            ReasonsForShowingPlans.NotEnoughConsumptionCredits or ReasonsForShowingPlans.NotEnoughConsumptionCreditsNoBanner => "The free plan doesn't include any cloud credits which are required to process your current recipe. Upgrade to a paid plan with sufficient credits.",
            _ => null,
        };
        if (message != null) {
            await _messageBoxService.ShowInfo(message);
            return false;
        }

        return true;
    }
}
