/*
 * Wires up the CLI's conversion services. It picks a local or cloud plugin source from the
 * arguments, builds each shared object once, and registers them as singletons in the container.
 * Several of the same instances also go to the process-wide ValberaServiceProvider.Current. The
 * plugin manager, dependency resolver and telemetry service are single objects shared by the
 * container, the CliController and the recipe executor factory.
 */
using System;
using System.Linq;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Plugins;
using Valbera.Core.Telemetry;
using Valbera.Integration;
using Valbera.Integration.Plugins.Dependencies;
using Valbera.License.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Valbera.CLI;

public static class Services
{
	public static ServiceCollection AddConversionServices(this ServiceCollection services, CoreServices core, CliArguments arguments)
	{
		AbstractPluginManager    plugins;
		PluginDependencyResolver pluginDependencies;

		// Either a local plugin name or a blueprint path selects local plugins, so LocalPluginName
		// can still be null here when only BlueprintPath is set. Otherwise plugins come from the
		// cloud, with MetaUrl overriding the default endpoint.
		if (arguments.LocalPluginName != null || arguments.BlueprintPath != null)
		{
			var localPluginPath = NugetPackagePluginLoader.GetPluginPaths(arguments.LocalPluginName);
			// FirstOrDefault gives null for an empty path list, which is shown as Not found.
			AlertHelpers.ShowInfo($"Loading local plugin: {localPluginPath.FirstOrDefault() ?? "Not found"}");
			plugins = new LocalPluginManager(ExceptionHandling, arguments.LocalPluginName, arguments.BlueprintPath);
		}
		else
			plugins = new CloudPluginManager(ExceptionHandling, core.HttpClientFactory, arguments.MetaUrl ?? ServiceEndpoints.MetaUrl);

		pluginDependencies = new PluginDependencyResolver(core.HttpClientFactory)
		{
			Telemetry = core.TelemetryService
		};
		services.AddSingleton<IPluginDependencyResolver>(pluginDependencies);

		var cliController = new CliController(core.Logger, arguments, plugins, core.TelemetryService, core.LicenseService, core.ActivationService, core.PlatformService, core.UpdateService, core.FontResolver);

		services.AddSingleton<ILogger>(core.Logger)
		        .AddSingleton(arguments)
		        .AddSingleton(core.PlatformService)
		        .AddSingleton(core.SettingsService)
		        .AddSingleton<ILicenseService>(core.LicenseService)
		        .AddSingleton<IActivationService>(core.ActivationService)
		        .AddSingleton<ITelemetryService>(core.TelemetryService)
		        .AddSingleton(plugins)
		        .AddSingleton<IUpdateService>(core.UpdateService)
		        .AddSingleton(core.FontResolver)
		        .AddSingleton(cliController)
		        .AddSingleton<App>();

		// As a local function, this can be passed to the plugin managers above its declaration.
		// The string argument is ignored and only the exception is shown.
		void ExceptionHandling(string s, Exception exception)
		{
			AlertHelpers.ShowException(exception, arguments);
		}

		var recipeExecutorFactory = new RecipeExecutorFactory(   core.ActivationService
		                                                       , plugins
		                                                       , new IgnoreShowLoading()
		                                                       , core.TelemetryService
		                                                       , core.LicenseService
		                                                       , core.FontResolver
		                                                       , core.SettingsService
		                                                       , new DenyingCloudConcentService()
		                                                       , arguments.CloudPolicy == CloudPolicy.Forced);
		// Code that reads ValberaServiceProvider.Current gets the same resolver and factory
		// instances that the container holds.
		ValberaServiceProvider.Current.Register(core.FontResolver, core.HttpClientFactory, new RecipeExecutorHelper(recipeExecutorFactory), pluginDependencies);

		return services;
	}
}
