/*
 * Builds the list of credit bundles offered after a plan is chosen, optionally headed by a free
 * row for the subscription's recurring credits, and moves on to the purchase view with the chosen
 * bundle. On activation the credit products are fetched, and the shared sequence feeds both
 * IsLoaded and, through Convert, Options. Convert prices each bundle's discount against the
 * dearest bundle per credit. When a solution cost is given, it enables only options whose total
 * credits reach the required minimum and checks the first of them. Next records a
 * "credits_selected" event before navigating, and Back returns through the host router.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Valbera.Core.Telemetry;
using Valbera.License.Client;
using Valbera.Services;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Utils;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

public partial class CreditsViewModel : ViewModelBase, IRoutingViewModel
{
    /// <summary>
    /// When this plan has recurring credits, Convert adds an included row and prefixes bundle names
    /// with "+ ".
    /// </summary>
    private readonly ApiGetProductsResponse.Product? _subscriptionProduct;
    /// <summary>
    /// Without it there is no units text and no minimum check, and the first option is simply
    /// checked.
    /// </summary>
    private readonly ApiGetSolutionCostResponse.CurrencyCost? _creditCost;

    [Locate] private readonly ITelemetryService _telemetryService;
    [Locate] private readonly ILicenseService _licenseService;
    [Locate] private readonly IMessageBoxService _messageBoxService;

    /// <summary>
    /// Outside design mode, the located services come from the Splat locator; the other
    /// constructors chain here first.
    /// </summary>
    private CreditsViewModel()
    {
        // In design mode the located services are left unset.
        if (Avalonia.Controls.Design.IsDesignMode) return;

        _telemetryService = Splat.Locator.Current.GetService<ITelemetryService>()!;
        _licenseService = Splat.Locator.Current.GetService<ILicenseService>()!;
        _messageBoxService = Splat.Locator.Current.GetService<IMessageBoxService>()!;
    }

    /// <summary>
    /// Chaining to this() locates the services before the commands that use them are built.
    /// bannerId is only passed on to the purchase view.
    /// </summary>
    public CreditsViewModel(IRoutingScreen hostScreen, ApiGetProductsResponse.Product? subscriptionProduct = null, Guid? bannerId = null, ApiGetSolutionCostResponse.CurrencyCost? creditCost = null) : this()
    {
        _subscriptionProduct = subscriptionProduct;
        _creditCost = creditCost;
        
        HostScreen = hostScreen;

        BackCommand = ReactiveCommand.Create(() =>
        {
            try
            {
                HostScreen.Router.NavigateBack.Execute();
            }
            catch (Exception exception)
            {
                // Navigation errors are shown in a message box instead of escaping the command.
                _messageBoxService.ShowException(exception);
            }
        });

        NextCommand = ReactiveCommand.Create(() =>
        {
            // The included row has no Product, so choosing it sends null as the credit product,
            // both to telemetry and to the purchase view.
            var selectedCreditProduct = Options.FirstOrDefault(e => e.IsChecked)?.Product;
            PaywallTelemetry.Track(_telemetryService, "credits_selected", subscriptionProduct, selectedCreditProduct);
            HostScreen.Router.Navigate.Execute(new PurchaseViewModel(HostScreen, subscriptionProduct, selectedCreditProduct, bannerId));
        });

        this.WhenActivated(disposables =>
        {
            // Publish().RefCount() lets the two properties below share one subscription to the
            // flattened product stream.
            var productsObservable = _licenseService.GetCreditProductsAsync().ToObservable().SelectMany(e => e.Products).Publish().RefCount();

            // ToList waits for the stream to complete, so Options is set only once every product
            // has arrived.
            _optionsHelper = productsObservable.ToList().Select(Convert).ToProperty(this, e => e.Options).DisposeWith(disposables);

            // IsLoaded turns true on the first product, before Options, which waits for the whole
            // list.
            _isLoadedHelper = productsObservable.Take(1).Select(_ => true).ToProperty(this, e => e.IsLoaded).DisposeWith(disposables);
        });
    }

    private IList<CreditOption> Convert(IList<ApiGetProductsResponse.Product> products)
    {
        double PerCredit(ApiGetProductsResponse.Product e) => e.PriceInUsd / e.Credits;

        var list = new List<CreditOption>();

        int recurringCredits = 0;
        
        if (_subscriptionProduct is { RecurringCredits: > 0 })
        {
            recurringCredits = _subscriptionProduct.RecurringCredits;
            // The included row costs nothing and has no Product. Its label reads MONTH only for a
            // one-month plan; any other or missing term reads YEAR.
            list.Add(new CreditOption
            {
                Price = 0,
                Discount = 0,
                Name = $"{recurringCredits:N0} Credits",
                Credits = _subscriptionProduct.RecurringCredits,
                Units = FormatUnits(_subscriptionProduct.RecurringCredits),
                UnitsToolTip = FormatUnitsToolTip(_subscriptionProduct.RecurringCredits),
                Product = null,
                IncludedText = "INCLUDED/" + (_subscriptionProduct.ProductValidForMonths.GetValueOrDefault() == 1 ? "MONTH" : "YEAR")
            });
        }
        
        // The dearest product per credit is the reference, so every other discount is zero or
        // negative. An empty product list has no reference.
        var reference = products.OrderByDescending(PerCredit).FirstOrDefault();
        var referencePrice = reference is null ? 0 : PerCredit(reference);
        
        double Discount(ApiGetProductsResponse.Product e)
        {
            // For example, with the reference at 0.10 per credit, a bundle at 0.08 gives (0.08 -
            // 0.10) / 0.10 = -0.2, which is 20% cheaper.
            return (e == reference) ? 0 : (PerCredit(e) - referencePrice) / referencePrice;
        }

        foreach (var product in products)
        {
            var option = new CreditOption
            {
                Name = recurringCredits > 0 ? $"+ {product.Name}" : product.Name,
                Credits = product.Credits,
                Price = product.PriceInUsd,
                Discount = Discount(product),
                Units = FormatUnits(product.Credits),
                UnitsToolTip = FormatUnitsToolTip(product.Credits),
                Product = product
            };

            list.Add(option);
        }

        int Units(int credits) => _creditCost is null
            ? 0
            : System.Convert.ToInt32(Math.Floor(credits / _creditCost.UnitFactor));

        string FormatUnits(int credits) => _creditCost is null
            ? ""
            : $"({UnitFormatter.Format((ConsumptionUnitValues)_creditCost.UnitType, Units(credits))})";

        string FormatUnitsToolTip(int credits) => _creditCost is null
            ? ""
            : Units(credits).ToString("N0");

        if (_creditCost is not null)
        {
            var isSelected = false;

            foreach (var option in list)
            {
                // A bundle counts its own credits, the recurring ones and the current balance. For
                // example, 500 + 1,000 + 200 = 1,700 is checked against MinCredits. The included
                // row adds only its own recurring credits and the balance.
                var creditsAvailable = option.Credits + (option.Product is not null ? recurringCredits : 0) +
                                       _creditCost.CreditBalance;

                // Options are ordered with the included row first, then the products in response
                // order, so the first row that qualifies gets the check.
                if (!isSelected && creditsAvailable >= _creditCost.MinCredits)
                {
                    option.IsChecked = true;
                    isSelected = true;
                }

                // Rows below the minimum are disabled; if none qualifies, nothing is checked.
                option.IsEnabled = creditsAvailable >= _creditCost.MinCredits;
            }
        }
        else
        {
            // Without cost data the first row is checked, which is the included row when there is
            // one.
            if (list.Count > 0)
                list.First().IsChecked = true;
        }

        return list;
    }

    [ObservableAsProperty(ReadOnly = false)] public partial bool IsLoaded { get; }

    [ObservableAsProperty(ReadOnly = false)] public partial IList<CreditOption> Options { get; }

    public ReactiveCommand<Unit, Unit> BackCommand { get; set; }

    public ReactiveCommand<Unit, Unit> NextCommand { get; set; }

    public IRoutingScreen HostScreen { get; }

    public string UrlPathSegment { get; }
}

/// <summary>
/// One selectable row in the credits list. IsChecked and IsEnabled are settable because Convert
/// decides them after the rows are built.
/// </summary>
public class CreditOption
{
    public ApiGetProductsResponse.Product? Product { get; set; }
    
    public bool IsChecked { get; set; }

    public string Name { get; init; }

    public int Credits { get; init; }

    public double Price { get; init; }

    public double Discount { get; init; }

    public string Units { get; init; }

    public string UnitsToolTip { get; init; }

    /// <summary>
    /// Only the included-credits row sets this text.
    /// </summary>
    public string IncludedText { get; init; }

    public bool IsEnabled { get; set; } = true;
}
