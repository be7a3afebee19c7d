/*
 * Builds the application's services in two phases. StartEarly creates the platform and settings
 * services and keeps them in static fields. Start reads those fields, so it must run after
 * StartEarly. Start sets up optional file logging and builds the license, activation, telemetry,
 * plugin and recipe services. It then registers them as single shared constants in Splat's
 * locator, and hands a few to ValberaServiceProvider. Plugin errors go through
 * PluginExceptionHandler, which looks up the logger and message box from the locator when it is
 * called.
 */
using System;
using System.IO;
using System.Net.Http;
using Avalonia;
using Valbera.CLI;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Agents;
using Valbera.Core.Banner;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Core.Recommendations;
using Valbera.Core.Settings;
using Valbera.Core.Storage;
using Valbera.Core.Telemetry;
using Valbera.Core.Ratings;
using Valbera.Core.Storage;
using Valbera.Core.Telemetry;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Integration.Plugins.Dependencies;
using Valbera.License.Client;
using Valbera.Localization;
using Valbera.Platform;
using Valbera.Platform.Windows;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Utils;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Serilog;
using Splat;
using Splat.Serilog;
using SkiaSharp;
using IMessageBoxService = Valbera.Theme.Controls.MessageBox.IMessageBoxService;

namespace Valbera;

public static class Registry
{
    /// <summary>
    /// Assigned only in StartEarly; the null! initializer hides the nullable warning, so use before
    /// StartEarly meets null.
    /// </summary>
    private static IPlatformService _platformService = null!;
    private static SettingsService _settingsService = null!;

    /// <summary>
    /// Creates services that should be available very early during the
    /// lifetime of Valbera.
    /// </summary>
    public static void StartEarly()
    {
        _platformService = PlatformServiceFactory.Create();
        _settingsService = new SettingsService(
            () => new StorageService(),
            _platformService,
            StorageWriter.Default);
        // Preloading here lets the load happen before Start shares this same instance with
        // activation, telemetry, update and other services.
        _settingsService.Preload();
    }

    /// <summary>
    /// Registers the services the view models resolve through the locator; runs after
    /// <see cref="StartEarly"/>.
    /// </summary>
    public static void Start(ProgramArgs args)
    {
        // Registrations go into whichever resolver is current, such as the one
        // ServiceResolver.Install sets.
        var services = Locator.CurrentMutable;
        // Logging comes first. Without a log file no Serilog.ILogger is registered, and
        // PluginExceptionHandler's null-conditional call skips logging.
        SetupLogging(services, args);

        // The empty ServiceCollection exists only to produce one IHttpClientFactory, which every
        // network service below shares.
        var httpClientFactory = new Microsoft.Extensions.DependencyInjection.ServiceCollection().GetHttpClientFactory();
        // A command-line license URL overrides the default endpoint; metaUrl below follows the
        // same fallback.
        var licenseService = new LicenseService(Core.Properties.Resources.LicenseSecret, args.LicenseUrl ?? ServiceEndpoints.LicenseUrl, httpClientFactory)
        {
            Identity = new ClientIdentity("gui", "app", null, null)
        };
        var activationService = new ActivationService(_settingsService, licenseService, _platformService);
        var telemetryService = new PostHogTelemetryService(_settingsService, activationService);
        var fontResolver = _platformService.GetFontResolver();
        var metaUrl = args.MetaUrl ?? ServiceEndpoints.MetaUrl;
        // Either LoadPlugin or BlueprintPath alone selects the local manager; for example, a run
        // given only a blueprint path still loads locally. Otherwise plugins come from metaUrl.
        AbstractPluginManager pluginManager = args.LoadPlugin != null || args.BlueprintPath != null
            ? new LocalPluginManager(PluginExceptionHandler, args.LoadPlugin, args.BlueprintPath)
            : new CloudPluginManager(PluginExceptionHandler, httpClientFactory, metaUrl);
        var cloudConcentService = new DenyingCloudConcentService();
        var showLoading = new IgnoreShowLoading();
        var recipeExecutorFactory = new RecipeExecutorFactory(activationService, pluginManager, showLoading, telemetryService,
            licenseService, fontResolver, _settingsService, cloudConcentService, args.ForceCloud);
        var pluginDependencies = new PluginDependencyResolver(httpClientFactory) { Telemetry = telemetryService };
        // Passing the same instances here lets code that uses ValberaServiceProvider share them
        // with locator users.
        ValberaServiceProvider.Current.Register(fontResolver, httpClientFactory, new RecipeExecutorHelper(recipeExecutorFactory), pluginDependencies);

        services.RegisterConstant(args);
        services.RegisterConstant(new SessionData());
        services.RegisterConstant(_platformService);
        services.RegisterConstant<ISettingsService>(_settingsService);
        services.RegisterConstant(httpClientFactory);
        // One HttpClient is created now and registered as a constant beside the factory it came
        // from.
        services.RegisterConstant(httpClientFactory.CreateClient());
        services.RegisterConstant<ILicenseService>(licenseService);
        // The license service is registered under two interfaces, so both resolve to the same
        // object.
        services.RegisterConstant<ICreditService>(licenseService);
        services.RegisterConstant<IActivationService>(activationService);
        services.RegisterConstant<ITelemetryService>(telemetryService);
        services.RegisterConstant(new TelemetrySearchRecorder(telemetryService));
        services.RegisterConstant<IUpdateService>(new UpdateService(_settingsService, httpClientFactory));
        services.RegisterConstant(pluginManager);
        services.RegisterConstant<IPluginDependencyResolver>(pluginDependencies);
        services.RegisterConstant(fontResolver);
        services.RegisterConstant(_platformService.GetHotkeyVerifier());
        services.RegisterConstant<ICloudConcentService>(cloudConcentService);
        services.RegisterConstant(recipeExecutorFactory);
        services.RegisterConstant<IMessageBoxService>(new MessageBoxService());
        services.RegisterConstant<ILocalizerService>(new LocalizerService());
        services.RegisterConstant<IRecipeParserService>(new RecipeParserService(metaUrl, httpClientFactory));
        services.RegisterConstant<ISkillRatingsService>(new SkillRatingsService(metaUrl, httpClientFactory));
        services.RegisterConstant<ICommandRecommendationsService>(new CommandRecommendationsService(metaUrl, httpClientFactory));
        services.RegisterConstant<ICommandInterestsService>(new CommandInterestsService(metaUrl, httpClientFactory));
        services.RegisterConstant<IBannerService>(new BannerService(metaUrl, httpClientFactory));

        // Kept in a local because TriggerFolderManager below needs this same registered instance.
        var recipeManager = new RecipeManager();
        services.RegisterConstant(recipeManager);
        services.RegisterConstant(new HotkeyManager());
        services.RegisterConstant(new Valbera.Services.CliAliasManager(_platformService.GetCliAliasService()));
        services.RegisterConstant(new ShortcutManager(_platformService.GetShortcutService()));
        services.RegisterConstant(new TriggerFolderManager(_platformService.GetTriggerFolderService(), recipeManager, _platformService));
        services.RegisterConstant(new VirtualPrinterManager(_platformService.GetVirtualPrinterService()));
    }

    private static void SetupLogging(IMutableDependencyResolver services, ProgramArgs args)
    {
        // An empty or missing log file path skips logger setup entirely.
        if (string.IsNullOrEmpty(args.LogFile))
            return;
        var log = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(
                args.LogFile,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                shared: true,
                retainedFileCountLimit: 31)
            .CreateLogger();
        // Routes Splat's own logging into this logger. The direct registration below serves code
        // that resolves Serilog.ILogger, such as PluginExceptionHandler.
        services.UseSerilogFullLogger(log);
        services.RegisterConstant<Serilog.ILogger>(log);
    }
    
    /// <summary>
    /// Used by both plugin managers. It needs IMessageBoxService to be registered before a plugin
    /// error arrives, because the result is dereferenced with !. A null exception shows a plain
    /// error dialog instead of an exception dialog.
    /// </summary>
    private static void PluginExceptionHandler(string message, Exception exception)
    {
        Locator.Current.GetService<Serilog.ILogger>()?.Error(exception, message);
        var msgBox = Locator.Current.GetService<IMessageBoxService>()!;
        if(exception != null)
            msgBox.ShowException(exception, message);
        else msgBox.ShowError(message);
    }
}
