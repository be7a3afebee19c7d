/*
 * Opens the purchase page for the chosen products as soon as it is built, then offers a command
 * that checks whether the purchase went through. The constructor records purchase_started, builds
 * the purchase URL with the current activation id as referrer and hands it to the platform
 * service. ValidateCommand calls HasPaidProduct, records the outcome and routes to the completed
 * screen or the purchase validation screen.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Controls;
using Valbera.Core.Activations;
using Valbera.Core.Banner;
using Valbera.Core.Telemetry;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Valbera.Utils;

namespace Valbera.ViewModels.Main.SelectPlanAndRegister;

public partial class PurchaseViewModel : ViewModelBase, IRoutingViewModel
{
    [Locate]
    private readonly IActivationService _activationService;
    [Locate]
    private readonly IPlatformService _platformService;
    [Locate]
    private readonly ITelemetryService _telemetryService;
    [Locate]
    private readonly IBannerService _bannerService;

    /// <summary>
    /// Outside design mode, the located services come from the Splat locator; the other
    /// constructors chain here first.
    /// </summary>
    private PurchaseViewModel()
    {
        if (Avalonia.Controls.Design.IsDesignMode) return;

        _activationService = Splat.Locator.Current.GetService<IActivationService>()!;
        _platformService = Splat.Locator.Current.GetService<IPlatformService>()!;
        _telemetryService = Splat.Locator.Current.GetService<ITelemetryService>()!;
        _bannerService = Splat.Locator.Current.GetService<IBannerService>()!;
    }

    public PurchaseViewModel(IRoutingScreen hostScreen,
        ApiGetProductsResponse.Product? subscriptionProduct,
        ApiGetProductsResponse.Product? creditProduct,
        Guid? bannerViewId) : this()
    {
        HostScreen = hostScreen;
        BannerViewId = bannerViewId;

        BackCommand = ReactiveCommand.Create(() => { HostScreen.Router.NavigateBack.Execute(); });

        // Runs once the user is back from the browser. The outcome is tracked in a finally block,
        // so the event is sent even when HasPaidProduct throws. In that case paid stays null and
        // is logged as "error", and the exception leaves the command before any navigation.
        ValidateCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            bool? paid = null;
            try
            {
                paid = await HasPaidProduct();
            }
            finally
            {
                PaywallTelemetry.Track(_telemetryService, "purchase_validated", subscriptionProduct, creditProduct,
                    new Dictionary<string, string?>
                    {
                        ["paid"] = paid.HasValue ? paid.Value ? "true" : "false" : "error"
                    });
            }

            // Only a confirmed true counts as paid; false routes to ValidatePurchaseViewModel.
            if (paid == true)
            {
                HostScreen.Router.Navigate.Execute(new CompletedViewModel(HostScreen));
                // The banner conversion is reported only after a confirmed payment, and it is not
                // awaited.
                if (BannerViewId.HasValue) _bannerService.ConvertedAsync(BannerViewId.Value).FireAndForget();
            }
            else
            {
                HostScreen.Router.Navigate.Execute(new ValidatePurchaseViewModel(HostScreen));
            }
        });

        PaywallTelemetry.Track(_telemetryService, "purchase_started", subscriptionProduct, creditProduct);

        // Picks the URL by which products are set. With both, a subscription URL "P" and 100
        // credits give "P-with-100-credits"; with one, that product's own PurchaseUrl is used.
        // With neither, the constructor throws ArgumentException after purchase_started was
        // tracked and before any page opens.
        var url = subscriptionProduct switch
        {
            not null when creditProduct is not null => $"{subscriptionProduct.PurchaseUrl}-with-{creditProduct.Credits}-credits",
            not null when creditProduct is null => $"{subscriptionProduct.PurchaseUrl}",
            _ when creditProduct is not null => $"{creditProduct.PurchaseUrl}",
            _ => throw new ArgumentException($"No products selected.")
        };
        // Appends the activation id as a query, e.g. "P-with-100-credits?referrer=" followed by
        // the id.
        url += $"?referrer={_activationService.CurrentId}";
        _platformService.OpenWebpage(url);
    }

    [Reactive] public partial ReactiveCommand<Unit, Unit>? BackCommand { get; set; }

    [Reactive] public partial ReactiveCommand<Unit, Unit>? ValidateCommand { get; set; }

    #region Commands

    /// <summary>
    /// Returns false without verifying when there is no activation or it is anonymous. Otherwise it
    /// awaits VerifyAsync, then treats any product key other than "FREE" on the activation read
    /// before verifying as paid.
    /// </summary>
    private async Task<bool> HasPaidProduct()
    {
        var activation = _activationService.Current;
        if (activation is not null && !activation.IsAnonymous)
        {
            await _activationService.VerifyAsync();
            return activation.CurrentProduct.Key != "FREE";
        }

        return false;
    }

    #endregion

    /// <summary>
    /// For roter 
    /// </summary>
    public IRoutingScreen HostScreen { get; }

    /// <summary>
    /// Id of the view from which we are being routed.
    /// </summary>
    public Guid? BannerViewId { get; }

    public string UrlPathSegment { get; } = nameof(PurchaseViewModel);
}
