/*
 * Builds, in one call, the service objects that commands share and returns them as one bundle
 * whose properties are set only at creation. Create applies the debug endpoint settings first,
 * then builds dependencies in order: the settings service, the licence service carrying the
 * caller's identity, and then the activation service, which needs both of those plus the platform
 * service. Telemetry and updates are built on top of these. The same HTTP client factory and
 * settings service instance go to every consumer that takes one.
 */
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Settings;
using Valbera.Core.Storage;
using Valbera.Core.Telemetry;
using Valbera.Integration;
using Valbera.License.Client;
using Valbera.Platform;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;

namespace Valbera.CLI;

// Shared service wiring: every command that needs the core logic gets these from one place, with the client identity
// set once on the licence service.
public sealed class CoreServices
{
    /// <summary>
    /// Every property defaults to null! and is set only by Create, so an instance built with a
    /// plain object initializer can leave any of them null.
    /// </summary>
    public IHttpClientFactory HttpClientFactory { get; init; } = null!;
    public Logger Logger { get; init; } = null!;
    public IPlatformService PlatformService { get; init; } = null!;
    public IFontResolver FontResolver { get; init; } = null!;
    public ISettingsService SettingsService { get; init; } = null!;
    public LicenseService LicenseService { get; init; } = null!;
    public ActivationService ActivationService { get; init; } = null!;
    public PostHogTelemetryService TelemetryService { get; init; } = null!;
    public Valbera.Core.UpdateService UpdateService { get; init; } = null!;

    // 'identity' travels with every licence call made through these services.
    public static CoreServices Create(ServiceCollection services, ClientIdentity identity)
    {
        // Called before any service is built, so the licence service below reads
        // ServiceEndpoints.LicenseUrl only after it has run.
        DebugEndpoints.Apply();

        var httpClientFactory = services.GetHttpClientFactory();
        var platformService = PlatformServiceFactory.Create();
        // The settings service gets a delegate, so a new StorageService is made each time it is
        // invoked rather than one being opened here.
        var settingsService = new SettingsService(() => new StorageService(), null, null);
        // Identity is set at construction, so every call made through this one instance carries
        // it.
        var licenseService = new LicenseService(Valbera.Core.Properties.Resources.LicenseSecret, ServiceEndpoints.LicenseUrl, httpClientFactory) { Identity = identity };
        // Depends on the settings and licence services, so it must be built after them.
        var activationService = new ActivationService(settingsService, licenseService, platformService);

        return new CoreServices
        {
            HttpClientFactory = httpClientFactory,
            Logger = new Logger(new LoggerContext()),
            PlatformService = platformService,
            FontResolver = platformService.GetFontResolver(),
            SettingsService = settingsService,
            LicenseService = licenseService,
            ActivationService = activationService,
            TelemetryService = new PostHogTelemetryService(settingsService, activationService),
            UpdateService = new Valbera.Core.UpdateService(settingsService, httpClientFactory)
        };
    }
}
