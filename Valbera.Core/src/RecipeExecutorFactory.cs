/*
 * Builds RecipeExecutor instances from services held by the factory. The credit service, cloud
 * consent handler, loading display, runner factory and preview flag are supplied per executor. The
 * background variant wires a DefaultRunner that shares its InternalCreditService with the
 * executor, always denies cloud consent, shows no loading display and marks the run as preview.
 * Runners get a run model built from the recipe's output settings and a logger that forwards
 * plugin log messages to PluginLogReporting.
 */
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Properties;
using Valbera.Integration.Meta.FileTypeDetector;
using Valbera.Core.PathTemplates;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Core.Settings;
using Valbera.Core.Telemetry;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.License.Client;
using Valbera.Core.Meta;

namespace Valbera.Core;

public class RecipeExecutorFactory
{
	private readonly IActivationService _activationService;
	private readonly AbstractPluginManager _pluginManager;
	private readonly IShowLoading _showLoading;
	private readonly ITelemetryService _telemetryService;
	private readonly ILicenseService _licenseService;
	private readonly IFontResolver _fontResolver;
	private readonly ISettingsService _settingsService;
	private readonly ICloudConcentService _cloudConcentService;
	private readonly bool _forceCloud;

	public RecipeExecutorFactory(
		IActivationService activationService,
		AbstractPluginManager pluginManager,
		IShowLoading showLoading,
		ITelemetryService telemetryService,
		ILicenseService licenseService,
		IFontResolver fontResolver,
		ISettingsService settingsService,
		ICloudConcentService cloudConcentService,
		bool forceCloud)
	{
		_activationService = activationService;
		_pluginManager = pluginManager;
		_showLoading = showLoading;
		_telemetryService = telemetryService;
		_licenseService = licenseService;
		_fontResolver = fontResolver;
		_settingsService = settingsService;
		_cloudConcentService = cloudConcentService;
		_forceCloud = forceCloud;
	}

	public RecipeExecutor CreateBackgroundExecutor()
	{
		// The same credit service instance goes to both the runner and the executor, which passes
		// it on to the Solution.
		var creditService = new InternalCreditService(_licenseService);
		return CreateRecipeExecutor(
			solution => CreateDefaultRunner(solution, creditService),
			creditService,
			new DenyingCloudConcentService(), /* Background never consents */
			new IgnoreShowLoading(),
			isPreview: true);
	}

	public RecipeExecutor CreateRecipeExecutor(Func<Solution, AbstractRunner> runnerFactory, ICreditService creditService, ICloudConcentService cloudConcentService, IShowLoading showLoading, bool isPreview = false)
	{
		var executor = new RecipeExecutor(
			_activationService,
			_pluginManager,
			_telemetryService,
			creditService,
			showLoading,
			_settingsService,
			cloudConcentService,
			runnerFactory,
			_forceCloud,
			isPreview);
		return executor;
	}

	private DefaultRunner CreateDefaultRunner(Solution solution, ICreditService creditService)
	{
		var runner = new DefaultRunner(
			_activationService.CurrentId.Value,
			CoreUtils.GetClientName(),
			GetRunModel(solution),
			solution,
			GetPluginLogger(),
			creditService,
			_fontResolver);
		return runner;
	}

	public static ILogger GetPluginLogger()
	{
		var loggerContext = new LoggerContext();
		// Each logger gets its own context, and every message that context receives is recorded by
		// PluginLogReporting.
		loggerContext.LogMessageReceived += (sender, args) =>
		{
			PluginLogReporting.Record(args.LogMessage);
		};
		return new Logger(loggerContext);
	}

	private static RunModel GetRunModel(Solution solution)
	{
		// A null template falls back to the default resource template, while an empty string is
		// parsed as it is.
		var pathTemplateString = solution.Recipe.OutputPathTemplate ?? Resources.DefaultPathTemplate;
		var pathTemplateParser = new PathTemplateParser();

		return new RunModel
		{
			OutputDirectory = solution.Recipe.OutputDirectory,
			OutputFileNameConflictStrategy = solution.Recipe.OutputFileNameConflictStrategy,
			PathTemplate = pathTemplateParser.Parse(pathTemplateString),
		};
	}
}
