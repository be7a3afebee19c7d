using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Agents;
using Valbera.Core.Banner;
using Valbera.Core.Ratings;
using Valbera.Core.Settings;
using Valbera.Core.Telemetry;
using Valbera.Integration;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Utils;
using Valbera.ViewModels.Agents;
using Valbera.ViewModels.Main.SelectPlanAndRegister;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.Views.Agents;
using ReactiveUI;
using Serilog;
using Splat;

namespace Valbera.ViewModels.Banners;

public partial class BannerController
{
    private readonly BannerArea _area;
    private readonly IRoutingScreen _hostScreen;

    [Locate] private readonly IBannerService _bannerService = default!;
    [Locate] private readonly IActivationService _activationService = default!;
    [Locate] private readonly ILicenseService _licenseService = default!;
    [Locate] private readonly ProgramArgs _args = default!;
    [Locate] private readonly IPlatformService _platformService = default!;
    [Locate] private readonly IUpdateService _updateService = default!;
    [Locate] private readonly IMessageBoxService _messageBoxService = default!;
    [Locate] private readonly IShowLoading _showLoading = default!;
    [Locate] private readonly ITelemetryService _telemetryService = default!;
    [Locate] private readonly ISkillRatingsService _skillRatingsService = default!;
    [Locate] private readonly HttpClient _httpClient = default!;
    [Locate] private readonly ISettingsService _settings = default!;

    /// <summary>
    /// Outside design mode, the located services come from the Splat locator; the other
    /// constructors chain here first.
    /// </summary>
    private BannerController()
    {
        if (Avalonia.Controls.Design.IsDesignMode) return;

        _bannerService = Splat.Locator.Current.GetService<IBannerService>()!;
        _activationService = Splat.Locator.Current.GetService<IActivationService>()!;
        _licenseService = Splat.Locator.Current.GetService<ILicenseService>()!;
        _args = Splat.Locator.Current.GetService<ProgramArgs>()!;
        _platformService = Splat.Locator.Current.GetService<IPlatformService>()!;
        _updateService = Splat.Locator.Current.GetService<IUpdateService>()!;
        _messageBoxService = Splat.Locator.Current.GetService<IMessageBoxService>()!;
        _showLoading = Splat.Locator.Current.GetService<IShowLoading>()!;
        _telemetryService = Splat.Locator.Current.GetService<ITelemetryService>()!;
        _skillRatingsService = Splat.Locator.Current.GetService<ISkillRatingsService>()!;
        _httpClient = Splat.Locator.Current.GetService<HttpClient>()!;
        _settings = Splat.Locator.Current.GetService<ISettingsService>()!;
    }

    /// <summary>
    /// Opens the Agents window. Replaceable so it can be stood in for without
    /// opening a window.
    /// </summary>
    internal Func<string, Action, Task> OpenAgentsDialog { get; set; } =
        (agent, added) => AgentsWindow.ShowAsync(agent, added);

    /// <summary>
    /// The parameterless constructor runs first, so the [Locate] fields are filled before area and
    /// host screen are set.
    /// </summary>
    public BannerController(BannerArea area, IRoutingScreen hostScreen) : this()
    {
        _area = area;
        _hostScreen = hostScreen;
    }

    public async Task<BannerViewModel> RefreshAsync(string? skillId = null, string? fileTypeId = null,
        Guid? sessionId = null, bool? success = null)
    {
        try
        {
            // Banners are generated per activation; with no current activation there is nothing to
            // ask for, so the banner stays empty.
            Guid? activationId = _activationService.CurrentId;
            if (activationId == null)
                return BannerViewModel.Empty();

            Banner? banner = await _bannerService.GenerateAsync(
                activationId.Value, _area, skillId, fileTypeId, sessionId, success, _args.DebugBannerId);
            if (banner == null)
                return BannerViewModel.Empty();

            // A managed install hides any banner offering the in-app updater, since clicking it
            // would only be refused.
            if (_updateService.IsManaged && OffersUpdate(banner))
                return BannerViewModel.Empty();

            var viewModel = BannerViewModel.FromModel(banner,
                (uri, vm, elementViewModel) => HandleClick(uri, vm, elementViewModel, sessionId));
            // A debug banner is marked as such and is not remembered as an agent offer, so forced
            // banners do not skew decliner targeting.
            if (_args.DebugBannerId.HasValue)
                viewModel.IsDebug = true;
            else if (OffersAgents(banner))
                // Remember showing the agent offer only when one actually appears, so
                // decliner targeting counts dismissals of the right banner.
                RememberAgentBanner(_settings, _area);
            return viewModel;
        }
        catch (Exception)
        {
            // Display only: a failed fetch must never surface an error in the flow.
            return BannerViewModel.Empty();
        }
    }

    internal async Task HandleClick(string uri, BannerViewModel viewModel,
        IBannerElementViewModel elementViewModel, Guid? sessionId)
    {
        // A thank-you swaps the element in place and keeps the banner on screen; a
        // click with nothing to say about it simply lets the banner go.
        if (!string.IsNullOrEmpty(elementViewModel.Thanks))
        {
            // Fading keeps the banner visible while the thank-you replaces the clicked element.
            viewModel.IsFaded = true;
            viewModel.Thanks = elementViewModel.Thanks;
        }
        else
        {
            viewModel.IsVisible = false;
        }
      
        // Visibility is settled before parsing, so even an unreadable uri still hides or fades the
        // banner.
        InternalUri internalUri;
        try
        {
            // One place reads the scheme, so handling is one switch and a uri this
            // version has not met comes back as UnknownUri.
            internalUri = InternalUri.Parse(uri);
        }
        catch (Exception e)
        {
            Log.Warning(e, "Banner uri {Uri} could not be read; ignored", uri);
            return;
        }

        // Types not listed fall through silently; only UnknownUri is logged.
        switch (internalUri)
        {
            case UnknownUri unknown:
                Log.Warning("Banner uri {Uri} has a scheme this version does not know; ignored", uri);
                break;
            case AgentsUri agentsUri:
                // Opens the Agents window rather than the browser.
                await HandleAgents(agentsUri, viewModel);
                break;
            case HttpUri httpUri:
                HandleHttp(elementViewModel, httpUri, viewModel.ViewId, sessionId);
                break;
            case CommandUri:
                // Accepted rather than warned about.
                break;
            case RegisterUri:
                HandleRegister(viewModel, viewModel.ViewId);
                break;
            case PurchaseUri purchaseUri:
                await HandlePurchase(purchaseUri, viewModel.ViewId);
                break;
            case RegisterEmailUri:
                HandleRegisterEmail(viewModel.ViewId);
                break;
            case UpdateUri:
                await HandleUpdate(viewModel.ViewId);
                break;
            case RatingUri ratingUri:
                await HandleRating(sessionId, ratingUri, viewModel.ViewId);
                break;
        }
    }

    /// <summary>
    /// Records a click, then opens the Agents window for the agent the uri names;
    /// adding an agent counts as a conversion.
    /// </summary>
    private Task HandleAgents(AgentsUri agentsUri, BannerViewModel viewModel)
    {
        // Captured before the window opens so the conversion callback reports the view that was
        // clicked.
        Guid bannerViewId = viewModel.ViewId;

        // The click is counted whether or not anything comes of it.
        SendClicked(bannerViewId);

        return OpenAgentsDialog(agentsUri.Agent, () => SendConverted(bannerViewId));
    }

    private void HandleRegister(BannerViewModel viewModel, Guid bannerViewId)
    {
        PaywallTelemetry.Enter("banner");

        // IfNotStack avoids pushing a second plans screen when one is already on the stack.
        _hostScreen.Router
            .Edit()
            .IfNotStack<SubscriptionsViewModel>()
            .Push(new SubscriptionsViewModel(_hostScreen, ReasonsForShowingPlans.None, false, bannerViewId, null))
            .Execute();

        SendClicked(bannerViewId);
    }

    private void HandleRegisterEmail(Guid bannerViewId)
    {
        PaywallTelemetry.Enter("banner");

        _hostScreen.Router.Navigate.Execute(new RegisterEmailViewModel(_hostScreen)
        {
            BannerViewId = bannerViewId
        });

        SendClicked(bannerViewId);
    }

    private void HandleHttp(IBannerElementViewModel elementViewModel, HttpUri httpUri, Guid bannerViewId, Guid? sessionId)
    {
        // Placeholders are replaced literally; one left without a value stays in the url as
        // written, for example {SessionId} when there is no session.
        string finalUrl = httpUri.AbsoluteUri;

        if (finalUrl.Contains("{SessionId}") && sessionId != null)
            finalUrl = finalUrl.Replace("{SessionId}", sessionId.Value.ToString());

        if (finalUrl.Contains("{ViewId}"))
            finalUrl = finalUrl.Replace("{ViewId}", bannerViewId.ToString());

        // CurrentId is nullable, so with no activation this substitutes an empty string.
        if (finalUrl.Contains("{ActivationId}"))
            finalUrl = finalUrl.Replace("{ActivationId}", _activationService.CurrentId.ToString());

        if (finalUrl.Contains("{Platform}"))
            finalUrl = finalUrl.Replace("{Platform}", CoreUtils.GetPlatform());

        // A rating that does not ask for a web page is sent in the background;
        // anything else opens in the browser.
        if (elementViewModel is BannerRatingViewModel { OpenWebPage: false })
            _httpClient.GetAsync(finalUrl).FireAndForget();
        else
            _platformService.OpenWebpage(finalUrl);

        SendClicked(bannerViewId);
    }

    private async Task HandlePurchase(PurchaseUri purchaseUri, Guid bannerViewId)
    {
        // The same key both filters the request and picks the product, so a key the service does
        // not return leaves product null.
        ApiGetProductsResponse.Product? product =
            (await _licenseService.GetSubscriptionProductsAsync(purchaseUri.ProductKey))
            .Products
            .FirstOrDefault(e => e.Key == purchaseUri.ProductKey);

        // With no matching product nothing opens and no click is recorded.
        if (product != null)
        {
            PaywallTelemetry.Enter("banner");
            _hostScreen.Router.Navigate.Execute(new PurchaseViewModel(_hostScreen, product, null, bannerViewId));

            SendClicked(bannerViewId);
        }
    }

    private async Task HandleRating(Guid? sessionId, RatingUri ratingUri, Guid bannerViewId)
    {
        // A rating only means something against a session, so without one the click is dropped
        // without telemetry or a conversion.
        if (sessionId == null) return;

        try
        {
            _telemetryService.TrackEvent("session_rated", TelemetryCategory.Information,
                new Dictionary<string, string>
                {
                    ["SessionId"] = sessionId.ToString()!
                },
                new Dictionary<string, double>
                {
                    ["Rating"] = ratingUri.Rating
                });

            // Telemetry is sent first, so it is recorded even if posting the rating throws.
            await _skillRatingsService.PostSkillRating(new SkillRating
            {
                Rating = ratingUri.Rating,
                SessionId = sessionId.Value
            });

            // Ratings of 1 or 2 also open session feedback; 3 and above only post the rating.
            if (ratingUri.Rating < 3)
                _platformService.OpenFeedbackForSession(sessionId.Value);

            // Reached only after the rating posts successfully; a failure goes to the error
            // reporter instead.
            SendConverted(bannerViewId);
        }
        catch (Exception e)
        {
            // Errors are reported but not rethrown, so a failing rating never breaks the banner
            // command.
            ErrorReporter.Report(e)
                .Submit();
        }
    }

    /// <summary>
    /// Records an agent offer being shown under this area, so decliner targeting can
    /// count the right dismissals. Replaces any earlier entry for the area, so the list
    /// does not grow with every banner shown.
    /// </summary>
    internal static void RememberAgentBanner(ISettingsService settings, BannerArea area)
    {
        // With no settings or no current settings the offer is simply not remembered.
        if (settings?.Current is null) return;

        string updated = AgentBanners.Add(settings.Current.AgentBannersShown, area.ToString());

        // Saving is skipped when the list is unchanged, so repeated showings of the same area cost
        // no write.
        if (updated == settings.Current.AgentBannersShown) return;

        settings.Current.AgentBannersShown = updated;

        settings.Save();
    }

    /// <summary>True when the banner links to the Agents window.</summary>
    public static bool OffersAgents(Banner banner) =>
        banner.Elements?.Any(e => e is BannerCta { Uri: var uri }
            && (uri?.StartsWith("agents://", StringComparison.OrdinalIgnoreCase) ?? false))
        == true;

    /// <summary>
    /// True when the banner offers the in-app updater, so a managed install can hide
    /// it: the updater refuses outright there, which is not what the banner asked for.
    /// Recognised by the scheme rather than the uri's shape, so a renamed uri cannot
    /// leak through.
    /// </summary>
    public static bool OffersUpdate(Banner banner) =>
        banner.Elements?.Any(e => e switch
        {
            BannerCta { Uri: var uri } => uri?.StartsWith("update://", StringComparison.OrdinalIgnoreCase) ?? false,
            BannerText { Markdown: var markdown } => markdown?.Contains("update://", StringComparison.OrdinalIgnoreCase) ?? false,
            _ => false
        })
        == true;

    private async Task HandleUpdate(Guid bannerViewId)
    {
        // The in-app updater refuses on a managed install, so an offer relayed from a
        // surface that was not itself checking it must hear that here too rather than click through.
        if (_updateService.IsManaged)
        {
            await _messageBoxService.ShowInfo(
                "Updates for Valbera are managed by your organisation.");
            return;
        }

        // The conversion is sent only once a newer version exists, before the download starts.
        VersionData latestVersion = await _updateService.GetLatestVersion();
        Version currentVersion = CoreUtils.GetApplicationVersion();

        // An equal version counts as up to date, so no download is offered.
        if (latestVersion.Version <= currentVersion)
        {
            await _messageBoxService.ShowInfo("You have the latest version of Valbera.");
            return;
        }

        // Accepting the update is the conversion, whatever copy the visitor clicked.
        SendConverted(bannerViewId);

        await _updateService.DownloadAndRunUpdate(_platformService, _showLoading, null, latestVersion);
    }

    /// <summary>
    /// Fire and forget: the click flow never waits on or fails because of these reports.
    /// </summary>
    private void SendConverted(Guid bannerViewId) => _bannerService.ConvertedAsync(bannerViewId).FireAndForget();

    private void SendClicked(Guid bannerViewId) => _bannerService.ClickedAsync(bannerViewId).FireAndForget();
}
