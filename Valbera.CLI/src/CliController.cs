/*
 * Runs one command-line conversion from start to finish and records what happened in Result.
 * RunAsync links the caller's token with an optional timeout. RunCoreAsync then reports telemetry,
 * ensures an activation, handles updates and applies the plan gate. PrepareRunAsync resolves
 * inputs, blueprint, skill, parameters and output folder; RunPreparedAsync applies the batch gate
 * and validates, prepares and runs the jobs. Most refusals go through Fail or FailWith, which
 * write the error into Result and set _errorShown, and FinishAllowanceAsync settles the allowance
 * once an exit code is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valbera.Core;
using Valbera.Core.Plugins;
using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Core.Recipes;
using Valbera.Core.Telemetry;
using Valbera.CLI.Progress;
using Valbera.Core.Agents;
using Valbera.Core.Meta;
using Valbera.Core.PathTemplates;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Plugins.Manifests.Commands;
using Valbera.Core.Activations;
using Valbera.CLI.Properties;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.License.Client;
using Valbera.Integration.Utils;
using CoreUtils = Valbera.Core.CoreUtils;
using Valbera.Utils;
using Valbera.Core.Exceptions;
using Valbera.Core.Utils;
using Valbera.Integration.Meta.FileTypeDetector;
using Valbera.Core.Settings;
using Valbera.Platform;

namespace Valbera.CLI
{
    /// <summary>
    /// Result, _token, _trialAtStart and _errorShown hold the state of a run, and nothing in this
    /// class resets them between calls to RunAsync.
    /// </summary>
    public class CliController
    {
        private readonly CliArguments _arguments;
        private readonly AbstractPluginManager _pluginManager;
        private readonly ITelemetryService _telemetryService;
        private readonly ILicenseService _licenseService;
        private readonly Integration.ILogger _logger;
        private readonly IActivationService _activationService;
        private readonly IPlatformService _platformService;
        private readonly IUpdateService _updateService;
        private readonly IFontResolver _fontResolver;
        /// <summary>
        /// Observed by every cancellable step; RunAsync replaces it with the token linked to
        /// --timeout before any work starts.
        /// </summary>
        private CancellationToken _token;
        // the free allowance read at the start of the run; null where there is none
        private ApiCliAllowance _trialAtStart;
        // true once a failure was shown to the person; the JSON error is separate
        private bool _errorShown;

        // what this run reports at the end: the file(s) it produced, or the error.
        public CliResult Result { get; } = new CliResult();

        // where this copy was installed from; it decides the gate and the updates
        private readonly InstallChannelKind _channel = InstallChannel.Current;

        /// <summary>
        /// All dependencies are stored as given; the only work done at construction is the optional
        /// log subscription below.
        /// </summary>
        public CliController(Integration.ILogger logger, CliArguments arguments, AbstractPluginManager pluginManager,
            ITelemetryService telemetryService, ILicenseService licenseService, IActivationService activationService,
            IPlatformService platformService, UpdateService updateService, IFontResolver fontResolver)
        {
            _logger = logger;
            _arguments = arguments;
            _pluginManager = pluginManager;
            _telemetryService = telemetryService;
            _licenseService = licenseService;
            _activationService = activationService;
            _platformService = platformService;
            _updateService = updateService;
            _fontResolver = fontResolver;

            // Only the concrete logger exposes the context event; each log message it raises is
            // also passed to AlertHelpers, which uses the arguments to decide how to show it.
            // Other ILogger implementations get no such forwarding.
            if (logger is Core.Logger concreteLogger)
            {
                concreteLogger.Context.LogMessageReceived += (_, args) => AlertHelpers.ShowLogMessage(arguments, args.LogMessage);
            }
        }

        /// <summary>
        /// Sets the token the run methods observe; RunAsync sets its own linked token at its start,
        /// replacing any value set here.
        /// </summary>
        internal CancellationToken RunToken
        {
            set => _token = value;
        }

        public async Task<int> RunAsync(CancellationToken ct = default)
        {
            // --timeout and the caller's token cancel the same token, and the
            // exit code says which it was.
            using var timeout = new CancellationTokenSource();
            // Without a timeout this source is never cancelled, so only the caller's token can
            // stop the run.
            if (_arguments.Timeout is { } limit)
            {
                timeout.CancelAfter(limit);
            }
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            _token = linked.Token;

            int exitCode;
            try
            {
                // RunCoreAsync returns its own exit code for early refusals; exceptions of types
                // other than the two caught below leave RunAsync here, before
                // FinishAllowanceAsync.
                exitCode = await RunCoreAsync();
            }
            catch (OperationCanceledException) when (_token.IsCancellationRequested)
            {
                // The filter only takes cancellations of this run's token;
                // timeout.IsCancellationRequested separates an expired limit (TimedOut) from the
                // caller cancelling (Cancelled). For example, a 30-second limit that fires reports
                // TimedOut even though the code observed only the linked token.
                exitCode = Cancelled(timeout.IsCancellationRequested);
            }
            catch (CliErrorException stop)
            {
                // CliErrorException carries a ready-made error, which ends the run through the
                // same Fail path as any other refusal.
                exitCode = Fail(stop.Error);
            }

            // the allowance reaches Result after the last job reported, and once
            // per run, whatever the code path.
            await FinishAllowanceAsync();
            return exitCode;
        }

        // a run on the free allowance, without a product that includes the CLI
        private bool OnTrial => _trialAtStart is not null && _activationService.Current?.CurrentProduct?.AllowCli != true;

        /// <summary>
        /// Copies the service's figures into the result's type; a null allowance stays null, so
        /// Result then shows no allowance at all.
        /// </summary>
        private static CliAllowance? AllowanceOf(ApiCliAllowance? allowance)
            => allowance is null ? null : new CliAllowance { Used = allowance.Used, Limit = allowance.Limit };

        // the purchase link for this activation
        private Task<string> TryBuyUrlAsync() => CliPlan.TryBuyUrlAsync(
            _licenseService as ICliAccountService, _activationService.CurrentId,
            _activationService.FingerPrint);

        // why the gate refused the run, for telemetry
        private string GateReason()
            => !CliPlan.IsClientless(_channel) ? "cli_not_allowed"
                : _activationService.Current?.CliAllowance == null ? "cli_plan_required" : "cli_allowance_used";

        // the refusal of a run the plan does not allow, with or without the purchase link
        private async Task<CliError> GateErrorAsync(bool withBuyLink)
        {
            // The purchase link is looked up only when asked for; the dry run passes false, so its
            // planned refusal is built without that lookup.
            var activation = _activationService.Current;
            var buyUrl = withBuyLink ? await TryBuyUrlAsync() : null;
            // Clientless installs get the allowance-aware error built from the activation; other
            // channels get the plain plan-required wording from PlanRequiredForCli.
            return CliPlan.IsClientless(_channel)
                ? CliPlan.GateError(activation, buyUrl)
                : PlanRequiredForCli(buyUrl);
        }

        // the free allowance after the run, and the purchase link of a refused run
        private async Task FinishAllowanceAsync()
        {
            try
            {
                // Only a used allowance, or a cloud refusal for want of a plan, is rewritten here;
                // any other error in Result passes on to the allowance note unchanged.
                if (Result.Error is { } refusal && IsTrialRefusal(refusal))
                {
                    // The refusal's own upgrade link is kept unless it is missing or equals the
                    // fixed address compared here; in either of those cases the activation's
                    // purchase link is looked up instead.
                    var cli = refusal.UpgradeUrl is { } refusalUrl
                        && refusalUrl != "https://shop.example/pricing"
                        ? refusalUrl : await TryBuyUrlAsync();
                    // The error is rebuilt from the original message, the chosen link and the
                    // limit read at the start.
                    Result.Error = CliPlan.AllowanceUsed(refusal.Message, cli, _trialAtStart?.Limit);

                    // The price sentence is appended to ForUser only when one could be fetched;
                    // `with` copies the error record with the longer text.
                    if (await CliPlan.TryPriceSentenceAsync(_licenseService) is { } line)
                    {
                        Result.Error = Result.Error with { ForUser = Result.Error.ForUser + " " + line };
                    }

                    // a cloud refusal leaves the allowance as it was read
                    if (_trialAtStart is not null && !CliPlan.IsCloudRefusal(refusal.Message))
                    {
                        // A refusal by the allowance means it is spent, so Used is set equal to
                        // Limit without asking the service again; for example, a limit of 5 is
                        // reported as 5 of 5.
                        Result.Allowance = new CliAllowance { Used = _trialAtStart.Limit, Limit = _trialAtStart.Limit };
                    }
                }
                else if (_trialAtStart is not null && Result.Jobs.Count > 0)
                {
                    // a thrown attempt keeps the start's figure
                    try
                    {
                        // Only runs that produced jobs re-read the allowance. A null result keeps
                        // the start's figure, while an activation with no allowance clears it from
                        // Result.
                        var refreshed = await _activationService.VerifyAsync();
                        if (refreshed?.CliAllowance is { } allowance)
                        {
                            Result.Allowance = AllowanceOf(allowance);
                        }
                        else if (refreshed is not null)
                        {
                            Result.Allowance = null;
                        }
                    }
                    catch (Exception)
                    {
                        // keep the start's figure
                    }
                }

                // NoteAllowanceAsync receives the purchase-link lookup as a delegate, and may
                // print only when output is neither headless nor JSON.
                await CliPlan.NoteAllowanceAsync(Result, () => TryBuyUrlAsync(),
                    _arguments.LogLevel != LogLevel.Headless && !CliConsole.Json);

                // a refused run that has not shown its error yet gets its hint now
                if (Result.Error is { } noted && IsTrialRefusal(noted) && !_errorShown)
                {
                    // An error already shown through Fail or FailWith gets no second hint; this
                    // covers refusals that reached Result another way, such as JobsExitCode
                    // setting Result.Error.
                    AlertHelpers.ShowHint(noted, _arguments);
                }
            }
            catch (Exception ex)
            {
                // Settling the allowance never changes the exit code: any exception here is only
                // logged at debug level.
                _logger.Debug($"Allowance: {ex.Message}");
            }
        }

        // a used allowance, or the service refusing the run for want of a plan
        private static bool IsTrialRefusal(CliError error)
            => error.Code == CliErrorCode.CliAllowanceUsed
                || error.Code == CliErrorCode.PlanRequired && CliPlan.IsCloudRefusal(error.Message);

        // cancelled by the caller, or stopped by --timeout
        private int Cancelled(bool timedOut) => Fail(new CliError
        {
            Code = timedOut ? CliErrorCode.TimedOut : CliErrorCode.Cancelled,
            Message = timedOut ? $"Stopped: the run took longer than --timeout ({_arguments.Timeout})."
                : "Cancelled.",
            Hint = timedOut ? "Run again with a longer --timeout, or fewer files." : null,
        });

        // the one failure path: the error in JSON mode, on stderr in text mode
        private int Fail(CliError error)
        {
            // Logs the message, shows the hint in the form the arguments ask for, marks the error
            // as shown, and lets Result.Fail store the error and choose the exit code.
            _logger.Error(error.Message);
            AlertHelpers.ShowHint(error, _arguments);
            _errorShown = true;
            return Result.Fail(error);
        }

        /// <summary>
        /// Shorthand for an error built from loose parts; it goes through the same Fail path.
        /// </summary>
        private int Fail(CliErrorCode code, string message, string hint = null, string next = null)
            => Fail(new CliError { Code = code, Message = message, Hint = hint, Next = next });

        // an exception from validating, preparing or running the jobs
        private int FailWith(Exception ex)
        {
            // The exception itself is shown first. CliErrors.FromException maps known exceptions
            // with the token in view; an unmapped one becomes a JobFailed error carrying the
            // exception's message.
            AlertHelpers.ShowException(ex, _arguments);
            var error = CliErrors.FromException(ex, _token)
                ?? new CliError { Code = CliErrorCode.JobFailed, Message = ex.Message };
            AlertHelpers.ShowHint(error, _arguments);
            _errorShown = true;
            return Result.Fail(error);
        }

        private async Task<int> RunCoreAsync()
        {
            var recipe = _arguments.Recipe;

            // which client runs this, and from where, before the activation call
            {
                // The event is sent before EnsureActivationAsync, so it is recorded even when
                // activation fails later; a missing update policy source is sent as an empty
                // string.
                var invocation = new Dictionary<string, string>
                {
                    ["surface"] = "cli",
                    ["channel"] = InstallChannel.Name(InstallChannel.Current),
                    ["update_policy"] = UpdatePolicy.TelemetryValue,
                    ["update_policy_source"] = UpdatePolicy.Source ?? "",
                };
                // Agent fields are added only when an agent was detected; agent_name holds the
                // normalised form of the raw value.
                if (_arguments.Agent?.Agent is { } agent)
                {
                    invocation["agent"] = agent;
                    invocation["agent_name"] = AgentIdentity.Normalise(agent);
                    invocation["agent_source"] = _arguments.Agent?.AgentSource;
                }
                _telemetryService.TrackEvent("client_started", TelemetryCategory.Activation, invocation);
            }

            _logger.Info("Valbera " + CoreUtils.GetApplicationVersion());

            _logger.Debug(CoreUtils.GetUserAgent());

            // Must finish before any of the checks below reads _activationService.Current.
            await _activationService.EnsureActivationAsync(true);

            // a licence key given in the environment is applied before the run
            await LicenseKeyFromEnvironment.EnsureAsync(_activationService, _licenseService, _logger);

            // without a product the licence service could not be reached
            if (_activationService.Current?.CurrentProduct is null)
            {
                return Fail(new CliError
                {
                    Code = CliErrorCode.NetworkError,
                    Message = "Valbera could not reach its licence service to set up this computer.",
                    Hint = "Check the internet connection (and any proxy), then try again.",
                    Next = "lordaza doctor"
                });
            }

            // Cancellation is checked once after activation and licence setup, before any update
            // download can start.
            _token.ThrowIfCancellationRequested();

            // Headless runs and runs with SuppressUpdates set skip both the self-update and the
            // notice that a newer version exists.
            if (_arguments.LogLevel != LogLevel.Headless && !_arguments.SuppressUpdates)
            {
                // a self-updating copy downloads and starts a newer version itself;
                // otherwise the run only reports that one is available
                if (CliController.UpdatesInRun(_channel, _arguments.Json, _arguments.OnMcpSurface))
                {
                    // ShouldUpdate is awaited outside the try below, so only the download and
                    // install steps are reported as update failures.
                    var (shouldUpdate, update) = await _updateService.ShouldUpdate();
                    try
                    {
                        if (shouldUpdate && update.Version != null)
                        {
                            using (var progressManager = new ProgressBarManager(true, _arguments.HideProgressBars, minMillisecondsPerBar: 500))
                            {
                                _logger.Info($"Valbera {update.Version} is available.");

                                var progress = progressManager.Spawn(label: "Downloading...");
                                var filePath = await _updateService.DownloadUpdate(update, progress.AsProgress<int>());
                                _logger.Info("Please complete installation and then try again.");
                                _updateService.IsNeedInstallNewVersion = false; // no second notice in this run
                                await _platformService.RunUpdate(filePath);

                                if (_platformService.UpdateDeclined)
                                {
                                    _logger.Warning($"Valbera could not install {update.Version} itself. Download it from https://shop.example/download.");
                                }
                            }

                            // After an update attempt the run ends with exit code 0 without
                            // converting anything, whether or not the installer was declined; the
                            // message above asks the person to run again.
                            return 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed download or install is reported and ends the run with exit code
                        // 1 directly, without going through Fail.
                        ErrorReporter.Report(ex).Submit();
                        _logger.Error("Failed to update Valbera. Please try again.");
                        return 1;
                    }
                }

                try
                {
                    // Also runs for package-managed channels, where nothing was downloaded.
                    // Result.UpdateAvailable is set only for a strictly newer version, and a
                    // failed lookup is ignored so it can't stop the conversion.
                    var published = await _updateService.GetLatestVersion();
                    if (published?.Version != null && published.Version > CoreUtils.GetApplicationVersion())
                    {
                        Result.UpdateAvailable = published.Version.ToString();
                        _logger.Warning(InstallChannel.UpdateHint(InstallChannel.Current, published.Version));
                    }
                }
                catch (Exception)
                {
                }
            }

            // The Warn strategy is rejected before the gate and before any input is read.
            if (recipe.OutputFileNameConflictStrategy == OutputFileNameConflictStrategies.Warn)
            {
                return Fail(CliError.Usage("Output conflict strategy 'Warn' is not supported."));
            }

            // the free allowance before the run (null where there is none)
            _trialAtStart = CliPlan.IsClientless(_channel) ? _activationService.Current.CliAllowance : null;
            // Result holds the starting figures from here on, so a run that ends early still
            // reports them; FinishAllowanceAsync may replace them later.
            Result.Allowance = CliController.AllowanceOf(_trialAtStart);

            // a run the plan does not allow is refused here; --dry-run still plans
            // and reports the refusal at its end
            var allowsCli = CliPlan.AllowsCli(_activationService.Current, _channel);
            // A dry run passes a refused gate with gateError set, and DryRun reports that error
            // only after it has planned the steps.
            if (!allowsCli && !_arguments.DryRun)
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                    new Dictionary<string, string> { ["reason"] = GateReason(), ["kind"] = "commercial" });

                return Fail(await GateErrorAsync(withBuyLink: true));
            }

            // Built without the purchase link; it is non-null only when the gate refused and the
            // run is a dry run.
            var gateError = allowsCli ? null : await GateErrorAsync(withBuyLink: false);

            return await RunRecipeAsync(recipe, gateError);
        }

        // what the checks after the plan gate hand on to the batch gate and the run
        internal sealed record PreparedRun(Solution Solution, FileInput[] FileInputs, RunTracker RunTracker,
            AbstractSkillManifest SkillManifest, string SkillId, string Verb);

        // past the plan gate: the inputs, the skill, its parameters and the output folder, then the
        // batch gate and the run
        internal async Task<int> RunRecipeAsync(Recipe recipe, CliError gateError)
        {
            // A null PreparedRun means a check already ended the run, or the dry run reported; its
            // exit code is returned as it is.
            var (exitCode, prepared) = await PrepareRunAsync(recipe, gateError);
            return prepared is null ? exitCode : await RunPreparedAsync(prepared);
        }

        // the inputs, the skill, its parameters and the output folder, up to the solution: an exit
        // code and no solution where a check ends the run (or a dry run reports it)
        internal async Task<(int ExitCode, PreparedRun Run)> PrepareRunAsync(Recipe recipe, CliError gateError)
        {
            // A recipe without steps is refused before any file is read.
            if (!recipe.RecipeSequence.Any())
            {
                return (Fail(CliError.Usage("Empty recipe.")), null);
            }

#pragma warning disable PH2007
            // Task.WhenAll returns results in the order of the tasks, so filePaths[i] belongs to
            // fileInputs[i]; NoSkillError and DryRun rely on that pairing.
            var fileInputs = await GetFileInputs();
            var filePaths = await Task.WhenAll(fileInputs.Select(e => e.GetContentPathAsync()));
            // An empty list means none of the -i paths gave a readable file, since GetFileInputs
            // drops inputs it could not read.
            if (!fileInputs.Any())
            {
                return (Fail(new CliError
                {
                    Code = CliErrorCode.UsageError,
                    Message = "No input file(s) specified.",
                    Hint = "No file matched the -i paths: check them, and quote patterns (-i \"*.png\")."
                }), null);
            }

            if (_arguments.LogLevel == LogLevel.Verbose)
            {
                _logger.Info("Inputs:");
                foreach (var fileInput in fileInputs)
                {
                    _logger.Info($"{Path.GetFileName(await fileInput.GetContentPathAsync())}:{fileInput.FileTypeId}");
                }
            }

            // Distinct, sorted type ids feed blueprint resolution and, joined with ';', the run
            // telemetry; three files of two types give two ids.
            var fileTypeIds = GetFileTypeIds(fileInputs);
            // The plugin manager is initialised only once the inputs are known, before the first
            // blueprint lookup.
            await _pluginManager.InitAsync();

            Blueprint blueprint;
            try
            {
                // The blueprint is requested with the activation id, the language "en" and whether
                // the cloud is forced. A missing plugin arrives as the BlueprintException handled
                // below; other exceptions propagate to the caller.
                blueprint = await _pluginManager.GetBlueprintAsync(recipe, fileTypeIds, _activationService.CurrentId, "en",
                    _arguments.CloudPolicy == CloudPolicy.Forced, true);
            }
            catch (BlueprintException ex) when (ex.Type == BlueprintExceptionType.PluginNotInstalled)
            {
                // A missing plugin is tracked and shown, and goes to Result.Fail directly. The
                // exception's own message is preferred, with MessageForUser used when it is blank.
                ex.ReportOrTrack(_telemetryService);
                AlertHelpers.ShowException(ex, _arguments);
                var noSkill = CliController.NoSkillError(string.IsNullOrWhiteSpace(ex.Message) ? ex.MessageForUser() : ex.Message, fileInputs, filePaths);
                AlertHelpers.ShowHint(noSkill, _arguments);
                return (Result.Fail(noSkill), null);
            }

            // skills of the Show category only display files and are not run from here
            var alternative = blueprint.GetPlatformAlternatives()
                .FirstOrDefault(e => !string.Equals(blueprint.GetManifest(e.FullId)?.Category, "Show", StringComparison.OrdinalIgnoreCase));
            // For example, a blueprint whose only alternatives are Show skills ends here with the
            // NoAlternatives message.
            if (alternative is null)
            {
                var noAlternatives = BlueprintException.NoAlternatives(recipe, fileTypeIds, blueprint);
                noAlternatives.ReportOrTrack(_telemetryService);
                return (Fail(CliController.NoSkillError(noAlternatives.MessageForUser(), fileInputs, filePaths)), null);
            }

            // The schema comes from the chosen alternative's manifest and is used for the
            // command-line check and nowhere else in this method.
            var schema = ParameterSchemaMapper.Map(blueprint.GetManifest(alternative.FullId));

            // -p values from the command line are checked against the skill's schema
            if (_arguments.ParametersFromCommandLine)
            {
                // Parameters that did not come from the command line skip this check.
                var badParameter = CheckParameters(recipe, alternative, schema, fileInputs, filePaths);
                if (badParameter is not null)
                {
                    _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                        new Dictionary<string, string> { ["reason"] = "parameter_invalid", ["kind"] = "validation" });

                    return (Fail(badParameter), null);
                }
            }

            // a recipe skill expands into its steps, and the blueprint is resolved again for them
            var expanded = recipe.ExpandRecipeSequence(alternative.FullId, blueprint.GetManifest(alternative.FullId));
            // A null result means the skill is not a recipe skill, and the first resolution
            // stands. After an expansion, the second resolution takes the first alternative as it
            // comes.
            if (expanded is not null)
            {
                recipe = expanded;
                blueprint = await _pluginManager.GetBlueprintAsync(recipe, fileTypeIds, _activationService.CurrentId, "en",
                    _arguments.CloudPolicy == CloudPolicy.Forced, true);
                alternative = blueprint.GetPlatformAlternatives().FirstOrDefault();
                if (alternative is null)
                {
                    return (Fail(CliController.NoSkillError(BlueprintException.NoAlternatives(recipe, fileTypeIds, blueprint).MessageForUser(), fileInputs, filePaths)), null);
                }
            }

            // export skills are refused on MCP and with --cloud Disallowed, before
            // anything is prepared
            var export = ExportRefusal(recipe, blueprint, alternative);
            if (export is not null)
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                    new Dictionary<string, string> { ["reason"] = "export_refused", ["kind"] = "validation" });

                return (Fail(export), null);
            }

            // on MCP the output path template may not leave the output folder
            if (_arguments.OnMcpSurface)
            {
                // OutputTemplateRefusal judges the template's text only; EscapesOutputFolder lists
                // the forms it rejects.
                var escape = OutputTemplateRefusal(recipe);
                if (escape is not null)
                {
                    _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                        new Dictionary<string, string> { ["reason"] = "output_template_outside", ["kind"] = "validation" });

                    return (Fail(escape), null);
                }
            }

            var skillId = alternative.FullId;
            var packageOptions = alternative.CommandMatch;
            var skillManifest = blueprint.GetManifest(skillId);
            var command = packageOptions?.Match;
            // The verb is used later, lower-cased, in the batch-gate message.
            var verb = MetaHelper.Verb(command);

            // The dry run branches off before PrepareRecipe, so it neither loads skills nor
            // prepares their resources; it returns its own exit code with no PreparedRun.
            if (_arguments.DryRun)
            {
                return (DryRun(recipe, blueprint, alternative, fileInputs, filePaths, gateError), null);
            }

            try
            {
                // prepares every step's skill and defaults, and validates the parameters
                var validationErrors = await PrepareRecipe(recipe, blueprint, fileInputs);
                // The validation errors of all steps are joined into one message, one error per
                // line.
                if (validationErrors.Any())
                {
                    _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation, new Dictionary<string, string>
                    {
                        ["reason"] = "validation_failed",
                        ["kind"] = "validation"
                    });

                    return (Fail(new CliError
                    {
                        Code = CliErrorCode.ParameterInvalid,
                        Message = string.Join(Environment.NewLine, validationErrors.Select(e => e.ErrorText)),
                        Hint = "Check the -p values; --dry-run shows the parameters the skill would get."
                    }), null);
                }
            }
            catch (FatalException)
            {
                // PrepareRecipeStep throws FatalException when a step has no runnable skill or
                // when loading the skill raises ArgumentException; the error goes straight to
                // Result.Fail without a hint.
                return (Result.Fail(new CliError { Code = CliErrorCode.JobFailed, Message = "The skill could not be prepared." }), null);
            }

            // from here on: preparing is done, so every way out of this run is told
            var runTracker = new RunTracker(_telemetryService, null);
            runTracker.Start(skill: recipe.Name, fileTypes: string.Join(";", fileTypeIds),
                fileCount: fileInputs.Length, isPreview: false, extraProperties: new Dictionary<string, string>
                {
                    ["command"] = packageOptions?.Match,
                    ["surface"] = "cli",
                    ["channel"] = InstallChannel.Name(_channel),
                });

            // The inputs are checked on disk again here, after preparing; the first missing path
            // is named in the error.
            var firstInputPath = filePaths.FirstOrDefault(f => !File.Exists(f));
            if (firstInputPath is not null)
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                    new Dictionary<string, string> { ["reason"] = "cant_find_file", ["kind"] = "validation" });

                runTracker.Complete(outcome: "blocked", errorKind: "cant_find_file");

                return (Fail(CliError.Usage($"Can't find '{firstInputPath}'. File might have been moved or renamed?")), null);
            }

            var unMatchedFileInputs = fileInputs.Where(e => !blueprint.CanHandleFileType(e.FileTypeId)).ToList();
            if (unMatchedFileInputs.Any())
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation, new Dictionary<string, string>
                {
                    ["reason"] = "files_not_matched_by_blueprint",
                    ["kind"] = "validation"
                });

                runTracker.Complete(outcome: "blocked", errorKind: "files_not_matched_by_blueprint");
                // Worked example: three unmatched inputs give "Can't find a matching '<command>'
                // skill for '<first path>' and 2 other files."; two give "and 1 other file."; a
                // single one ends after the quoted path with no period.
                var errorMessage = "Can't find a matching '" + alternative.CommandMatch?.Match + "' skill for '" + await unMatchedFileInputs.First().GetContentPathAsync() + "'" + (unMatchedFileInputs.Count > 1 ? $" and {unMatchedFileInputs.Count - 1} other file{((unMatchedFileInputs.Count > 2) ? "s" : "")}." : "");
                // Only the unmatched inputs go to NoSkillError, without paths, so an unknown type
                // there points to the detect command without a file path.
                return (Fail(CliController.NoSkillError(errorMessage, unMatchedFileInputs.ToArray())), null);
            }

            if (recipe.OutputDirectory.IsNullOrEmpty())
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                    new Dictionary<string, string> { ["reason"] = "missing_output_directory", ["kind"] = "validation" });

                runTracker.Complete(outcome: "blocked", errorKind: "missing_output_directory");

                return (Fail(CliError.Usage("You have to specify an output directory.")), null);
            }

            var outputDirectory = recipe.OutputDirectory;
            // The output setting is resolved by AbstractRunner using the first input's content
            // path; the existence, optical-drive and writability checks below all use the resolved
            // folder.
            var outputDir = AbstractRunner.GetOutputDirectory(outputDirectory, await fileInputs.FirstOrDefault()?.GetContentPathAsync());
            if (!Directory.Exists(outputDir))
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                    new Dictionary<string, string> { ["reason"] = "invalid_output_directory", ["kind"] = "validation" });

                runTracker.Complete(outcome: "blocked", errorKind: "invalid_output_directory");

                return (Fail(CliError.Usage(OutputParser.MissingOutputDirectoryMessage(outputDir))), null);
            }

            if (AbstractRunner.IsOnOpticalDrive(outputDir))
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                    new Dictionary<string, string> { ["reason"] = "optical_output_directory", ["kind"] = "validation" });

                runTracker.Complete(outcome: "blocked", errorKind: "optical_output_directory");

                return (Fail(CliError.Usage($"Valbera can't save to a CD or DVD drive ('{outputDir}'). Choose another output folder.")), null);
            }

            // check the real chain error (full disk, read-only file system), not just permissions
            var whyNotWritable = DiskFull.WhyNotWritable(outputDir, $"You don't have permissions to write to the selected directory '{outputDir}'.");
            if (whyNotWritable is not null)
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                    new Dictionary<string, string> { ["reason"] = "no_access_to_output_directory", ["kind"] = "validation" });

                runTracker.Complete(outcome: "blocked", errorKind: "no_access_to_output_directory");

                return (Fail(CliError.Usage(whyNotWritable)), null);
            }

            // An empty template skips validation, and GetRunModel later falls back to the
            // manifest's template or the built-in default.
            if (!recipe.OutputPathTemplate.IsNullOrEmpty() && !new PathTemplateParser().Validate(recipe.OutputPathTemplate))
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation, new Dictionary<string, string>
                {
                    ["reason"] = "invalid_path_template",
                    ["kind"] = "validation"
                });

                runTracker.Complete(outcome: "blocked", errorKind: "invalid_path_template");

                return (Fail(CliError.Usage($"'{recipe.OutputPathTemplate}' is not a valid path template.")), null);
            }

            // on the free allowance the run's credits are counted against the
            // allowance read at the start; otherwise they go through the account
            var service = OnTrial ? new CliTrialCreditService(_licenseService, _trialAtStart) : (ICreditService)_licenseService;
            // Solution builds the jobs from the inputs, blueprint, recipe and credit service; its
            // first job's cardinality decides the two-file check below and the batch gate in
            // RunPreparedAsync.
            var solution = new Solution(new FileInputCollection(fileInputs), blueprint, recipe, service);
            var cardinality = solution.Jobs.First().Cardinality;

            // For example, a skill that needs two or more files, given a single -i file, is
            // refused here.
            if (cardinality.IsAtLeastTwoToOne && fileInputs.Count() < 2)
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation, new Dictionary<string, string>
                {
                    ["reason"] = "skill_requires_two_or_more_files",
                    ["kind"] = "validation"
                });

                runTracker.Complete(outcome: "blocked", errorKind: "skill_requires_two_or_more_files");

                return (Fail(CliError.Usage("This skill requires 2 or more files.")), null);
            }

            // Exit code 0 with a PreparedRun means every check passed and the tracker is still
            // open for RunPreparedAsync to complete.
            return (0, new PreparedRun(solution, fileInputs, runTracker, skillManifest, skillId, verb));
        }

        // the batch gate, then the solution's jobs: validated, costed, and run
        private async Task<int> RunPreparedAsync(PreparedRun prepared)
        {
            var (solution, fileInputs, runTracker, skillManifest, skillId, verb) = prepared;
            var cardinality = solution.Jobs.First().Cardinality;

            // The batch gate applies only when the skill is neither two-or-more-to-one nor
            // X-to-one, more than one file was given, and the product does not allow batch
            // processing.
            if (!cardinality.IsAtLeastTwoToOne && !cardinality.IsAtLeastXToOne && fileInputs.Count() > 1 && !_activationService.Current.CurrentProduct!.AllowBatchProcessing)
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation, new Dictionary<string, string>
                {
                    ["reason"] = "more_than_one_not_allowed",
                    ["kind"] = "commercial"
                });

                runTracker.Complete(outcome: "blocked", errorKind: "more_than_one_not_allowed");

                // Installed channels get the plan-required error with this message; clientless
                // ones get the clientless error with the message replaced and a sentence about the
                // free conversions added.
                var batchGateMessage = $"You need to purchase a paid plan to {verb.ToLower()} more than one file in a batch.";
                if (!CliPlan.IsClientless(_channel))
                {
                    return Fail(CliPlan.PlanRequiredInstalled(batchGateMessage, await TryBuyUrlAsync()));
                }
                // `with { }` copies the record, so Message is changed on this copy only, not on
                // the value PlanRequiredClientless returned.
                var gate = CliPlan.PlanRequiredClientless(await TryBuyUrlAsync()) with { };
                gate.Message = batchGateMessage + " The free conversions take one file per run.";
                return Fail(gate);
            }

            // a cloud skill is refused when --cloud Disallowed keeps the files on this computer
            if (skillManifest.GetIsCloudSkill() && _arguments.CloudPolicy == CloudPolicy.Disallowed)
            {
                runTracker.Complete(outcome: "blocked", errorKind: "cloud_disallowed");

                return Fail(CloudDisallowedError());
            }

            // The runner receives the activation id, the client name and a RunModel whose path
            // template comes from the recipe, the last job's manifest or the built-in default.
            var runner = new CliRunner(_activationService.Current.ActivationId, CoreUtils.GetClientName(), GetRunModel(solution), solution, _arguments, _logger, _licenseService, _fontResolver);

            try
            {
                // Validation errors complete the tracker as "blocked"; an exception completes it
                // from the exception, except that a cancellation of this run's token propagates to
                // RunAsync.
                var errors = await runner.ValidateAsync();

                if (errors != null && errors.Any())
                {
                    runTracker.Complete(outcome: "blocked", errorKind: "validation");

                    return Fail(new CliError
                    {
                        Code = CliErrorCode.ParameterInvalid,
                        Message = string.Join(Environment.NewLine, errors.Select(e => e.ErrorText)),
                        Hint = "Check the -p values; --dry-run shows the parameters the skill would get."
                    });
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && _token.IsCancellationRequested))
            {
                runTracker.CompleteWith(ex);

                return FailWith(ex);
            }

            try
            {
                // Prepare runs under a progress bar labelled "Unpacking Skill" and can fail for
                // commercial reasons, each mapped below to its own error and telemetry reason.
                using (var progressManager = new ProgressBarManager(true, _arguments.HideProgressBars, minMillisecondsPerBar: 500))
                {
                    var progress = progressManager.Spawn("Unpacking Skill");
                    ProgressEvents.Step("Unpacking Skill");
                    await runner.Prepare(progress.AsProgress<int>(), solution.GetParameterModel(), _token);
                }
            }
            catch (UnlimitedSkillJobCreditLimitException)
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                    new Dictionary<string, string> { ["reason"] = "unlimited_skill_credit_limit", ["kind"] = "commercial" });
                runTracker.Complete(outcome: "blocked", errorKind: "unlimited_skill_credit_limit");
                return Fail(CliErrors.PlanRequired("This skill requires a paid plan."));
            }
            catch (SubscriptionRequiredException)
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation,
                    new Dictionary<string, string> { ["reason"] = "subscription_required", ["kind"] = "commercial" });
                runTracker.Complete(outcome: "blocked", errorKind: "subscription_required");
                return Fail(CliErrors.PlanRequired("This skill requires a subscription."));
            }
            catch (NotEnoughCreditsException notEnoughCreditsException)
            {
                _telemetryService.TrackEvent("blocked", TelemetryCategory.Activation, new Dictionary<string, string>
                {
                    ["reason"] = "not_enough_credits",
                    ["kind"] = "commercial",
                    ["credits_required"] = notEnoughCreditsException.Cost.MaxCredits.ToString(),
                    ["credit_balance"] = notEnoughCreditsException.Cost.CreditBalance.ToString()
                });

                runTracker.Complete(outcome: "blocked", errorKind: "not_enough_credits");

                // on the free allowance a paid skill points to the plans page
                if (OnTrial && notEnoughCreditsException.Cost.CreditCurrencyId != 1)
                {
                    var buyUrl = await TryBuyUrlAsync();
                    return Fail(CliPlan.AllowanceUsed("Cloud skills need a Valbera plan.", buyUrl, _trialAtStart.Limit));
                }
                return Fail(CliErrors.NotEnoughCredits());
            }
            catch (ConsumptionUnitException consumptionUnitException)
            {
                runTracker.CompleteWith(consumptionUnitException);

                // The exception's message is used when it is present; otherwise a message is
                // composed from the file name and the innermost exception's message.
                return Fail(CliErrorCode.JobFailed, consumptionUnitException.Message
                   ?? $"Unable to consumption units for '{consumptionUnitException.File.Name}'{Environment.NewLine}{ExceptionUtils.GetInnerMostException(consumptionUnitException)?.Message}");
            }
            catch (OperationCanceledException) when (_token.IsCancellationRequested)
            {
                // The tracker records a new cancellation and the original exception is rethrown,
                // so RunAsync reports Cancelled or TimedOut.
                runTracker.CompleteWith(new OperationCanceledException(), cancellationRequested: true);

                throw;
            }
            catch (ApiException ex) when (ex.Type == ApiExceptionType.ActivationExpired)
            {
                // An expired activation is not submitted to ErrorReporter, unlike the general case
                // below, but it ends the run the same way through FailWith.
                runTracker.CompleteWith(ex);

                return FailWith(ex);
            }
            catch (Exception ex)
            {
                // Any other exception from Prepare is submitted with the class, method and phase
                // under "Location" before the tracker and Result record it.
                ErrorReporter.Report(ex)
                    .With(new
                    {
                        Class = nameof(CliController),
                        Method = nameof(RunAsync),
                        Phase = nameof(CliRunner.Prepare),
                    }, "Location")
                    .Submit();

                runTracker.CompleteWith(ex);

                return FailWith(ex);
            }

            try
            {
                // A cancellation inside Run is swallowed here, so the headless JSON below is still
                // written for the jobs that got that far.
                using (var progressManager = new ProgressBarManager(false, _arguments.HideProgressBars, minMillisecondsPerBar: 0))
                {
                    try
                    {
                        await runner.Run(progressManager, solution.Jobs.Count(), _token);
                    }
                    catch (OperationCanceledException) when (_token.IsCancellationRequested) { }

                    // in headless mode the job results go to stdout as JSON, also
                    // after a cancellation
                    if (_arguments.LogLevel == LogLevel.Headless)
                    {
                        CliConsole.Out.WriteLine(CliJobResultSerializer.Serialize(runner.Results));
                    }
                }

                // Unfinished outputs are deleted before Result.SetJobs, so Result lists the
                // outputs of finished jobs plus any file that could not be deleted; the rethrow
                // then takes RunAsync's Cancelled path.
                if (_token.IsCancellationRequested)
                {
                    // a cancelled run keeps only the outputs of jobs that finished
                    CliController.RemoveUnfinishedOutputs(runner.Results);
                    Result.SetJobs(runner.Results);
                    runTracker.CompleteWithJobs(runner.JobResults.Select(j => (j.State, j.Exception)), false, skillId);

                    // reported by RunAsync as a cancellation
                    throw new OperationCanceledException(_token);
                }
                else
                {
                    runTracker.CompleteWithJobs(runner.JobResults.Select(j => (j.State, j.Exception)), false, skillId);

                    // A completed run closes the tracker and lets JobsExitCode turn the job states
                    // into the exit code and the error.
                    return JobsExitCode(runner.Results);
                }
            }
            catch (OperationCanceledException) when (_token.IsCancellationRequested)
            {
                // Rethrown so the general handler below does not report this run's cancellation as
                // a failure.
                throw;
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex)
                    .With(new
                    {
                        Class = nameof(CliController),
                        Method = nameof(RunAsync),
                        Phase = nameof(CliRunner.Run),
                    }, "Location")
                    .Submit();

                runTracker.CompleteWith(ex, false, skillId);

                return FailWith(ex);
            }
        }

        // the jobs go into Result; a failed run reports the first failure's error
        internal int JobsExitCode(IReadOnlyCollection<CliJobResult> results)
        {
            // Result gets the jobs first, whatever the outcome; when ExitCode.ForJobs returns 0,
            // no error is set.
            Result.SetJobs(results);
            var outcome = ExitCode.ForJobs(results.Select(r => r.State));
            if (outcome == 0)
            {
                return outcome;
            }
            // A job counts as failed here when CliJobDocument gives its state as "failed" or
            // "cancelled".
            var failed = results.Where(r => CliJobDocument.StateOf(r.State) is "failed" or "cancelled").ToList();
            // The first failed job that yields a typed error wins: a credit shortfall gives
            // NotEnoughCredits, a job cancelled while this run's token was not is skipped, and any
            // other exception goes through FromException.
            var thrown = failed.Select(r => r.State == JobStates.NotEnoughCredits ? CliErrors.NotEnoughCredits()
                : r.Exception is OperationCanceledException && !_token.IsCancellationRequested ? null
                : r.Exception is null ? null : CliErrors.FromException(r.Exception, _token)).FirstOrDefault(e => e is not null);
            // The first non-empty error text among the failed jobs' documents, used only when no
            // typed error was found.
            var cause = failed.Select(r => CliJobDocument.From(r).Error).FirstOrDefault(m => !string.IsNullOrEmpty(m));
            // Example: 2 of 5 jobs failing with cause "Bad header" give "2 of 5 jobs failed. The
            // first: Bad header"; a single failure gives just "Bad header", and no cause at all
            // gives "The job failed."
            Result.Error = thrown ?? new CliError
            {
                Code = CliErrorCode.JobFailed,
                Message = failed.Count == 1 || cause is null ? cause ?? "The job failed."
                    : $"{failed.Count} of {results.Count} jobs failed. The first: {cause}",
            };
            // A typed error supplies the exit code; otherwise the code from ForJobs stands.
            return thrown?.ExitCode ?? outcome;
        }

        // deletes the outputs of jobs that did not succeed; a file that can't be
        // removed stays listed
        internal static void RemoveUnfinishedOutputs(IEnumerable<CliJobResult> results)
        {
            // Only jobs whose state is not Done lose their outputs.
            foreach (var result in results.Where(r => r.State != JobStates.Done))
            {
                // ToList copies the list so entries can be removed while looping. A path already
                // missing on disk is still removed from the list; one that can't be deleted
                // because of an IO or access error stays listed.
                foreach (var outputFile in result.OutputFiles.ToList())
                {
                    try
                    {
                        if (File.Exists(outputFile))
                        {
                            File.Delete(outputFile);
                        }
                        result.OutputFiles.Remove(outputFile);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        // the -p values of a single-step recipe, checked against the skill's schema
        // before anything is prepared
        private CliError CheckParameters(Recipe recipe, BlueprintAlternative alternative,
            ParameterSchema[] schema, FileInput[] fileInputs, string[] filePaths)
        {
            // Only single-step recipes are checked here; others return null and are validated
            // later by PrepareRecipe.
            if (recipe.RecipeSequence.Count != 1)
            {
                return null;
            }
            var step = recipe.RecipeSequence[0];
            // The step gets an empty dictionary when it had none, so later code reads a non-null
            // Parameters; an empty set has nothing to check.
            step.Parameters ??= new Dictionary<string, object>();
            if (step.Parameters.Count == 0)
            {
                return null;
            }
            var badValues = new List<string>();
            // Names that aren't in the schema land in badValues and only cause warnings, with the
            // flag parameter names taken from the arguments; problems alone decides whether the
            // run stops.
            var problems = ParameterValidator.Validate(schema, step.Parameters, _arguments.FlagParameterNames.ToList(), badValues);

            foreach (var ignored in badValues)
            {
                _logger.Warning($"'{ignored}' is not a parameter of {alternative.FullId}; it is passed on unchanged.");
            }

            if (problems.Count == 0)
            {
                // Nested struct values are assembled only after every value passed, changing
                // step.Parameters in place.
                ParameterValidator.NestStructs(schema, step.Parameters);
                return null;
            }

            // The hint names the skills describe command for this step, adding the first input
            // path when there is one, e.g. describe "convert to jpg" -i "a.png".
            var sample = filePaths.FirstOrDefault();
            var input = sample is null ? "" : $" -i \"{sample}\"";
            var describe = $"lordaza skills describe \"{step.Command}\"{input}";
            return new CliError
            {
                Code = CliErrorCode.ParameterInvalid,
                Message = string.Join(" ", problems.Select(p => p.Message)),
                Hint = $"'{describe}' lists the parameters of {alternative.FullId}, with their types, ranges and allowed values.",
                Next = describe,
            };
        }

        // the refusal when the plan does not include the CLI
        private static CliError PlanRequiredForCli(string buyUrl)
            => CliPlan.PlanRequiredInstalled("This application isn't included in your current plan. Please upgrade to a plan with this feature.", buyUrl);

        // export skills are refused on MCP and with --cloud Disallowed
        private CliError ExportRefusal(Recipe recipe, Blueprint blueprint, BlueprintAlternative alternative)
        {
            // Outside MCP and without --cloud Disallowed, export skills are allowed and nothing is
            // checked.
            if (!_arguments.OnMcpSurface && _arguments.CloudPolicy != CloudPolicy.Disallowed)
            {
                return null;
            }
            // The run counts as an export if the chosen alternative, or any step with an explicit
            // SkillId, has an export manifest.
            var export = blueprint.GetManifest(alternative.FullId)?.GetIsExportSkill() == true
                || recipe.RecipeSequence.Any(s => s.SkillId is not null && (blueprint.GetManifest(s.SkillId)?.GetIsExportSkill() ?? false));
            return export ? ExportRefusedError(_arguments.OnMcpSurface) : null;
        }

        // the refusal wording shared by the CLI and MCP surfaces
        internal static CliError ExportRefusedError(bool mcp)
            => new CliError
            {
                Code = CliErrorCode.NoSkill,
                Message = mcp
                    ? "This skill sends files out of Valbera (HTTP post, email or print), which is not available through MCP."
                    : "This skill sends files out of Valbera (HTTP post, email or print), which --cloud Disallowed does not allow.",
                Hint = mcp ? "The person can run it in the Valbera app." : "Leave out --cloud Disallowed if the files may leave this computer.",
            };

        // the refusal of an output path template that writes outside the output folder
        internal static CliError OutputTemplateRefusal(Recipe recipe)
        {
            if (!EscapesOutputFolder(recipe.OutputPathTemplate))
            {
                return null;
            }
            return new CliError
            {
                Code = CliErrorCode.UsageError,
                Message = $"The recipe's output path template '{recipe.OutputPathTemplate}' writes outside the output folder.",
                Hint = "Use a template relative to the output folder, without '..', or set outputDir.",
            };
        }

        // absolute paths, drive letters, UNC shares and .. segments leave the folder
        internal static bool EscapesOutputFolder(string template)
        {
            // Worked cases: '/out/x' and '\server\share' start with a separator, 'C:x' has ':' at
            // index 1, and 'a/../b' has a '..' segment, so all four escape; 'sub/{name}' and an
            // empty template do not.
            if (string.IsNullOrWhiteSpace(template))
            {
                return false;
            }
            // Trimming first means leading spaces can't hide a rooted path, and each segment is
            // trimmed again, so ' .. ' also counts.
            var trimmed = template.Trim();
            if (trimmed.StartsWith('/') || trimmed.StartsWith('\\') || (trimmed.Length > 1 && trimmed[1] == ':'))
            {
                return true;
            }
            return trimmed.Split('/', '\\').Any(part => part.Trim() == "..");
        }

        // the run downloads an update itself unless a package manager owns the
        // updates, or the output belongs to JSON or MCP
        internal static bool UpdatesInRun(InstallChannelKind channel, bool json, bool mcp)
            => !InstallChannel.IsPackageManaged(channel) && !json && !mcp;

        // the refusal of a cloud skill under --cloud Disallowed
        private CliError CloudDisallowedError()
            => new CliError
            {
                Code = CliErrorCode.NoSkill,
                Message = "This skill can only be executed on our secure server. Use option \"-cloud Allowed\" too proceed.",
                Hint = _arguments.OnMcpSurface
                    ? "Through MCP files stay on this computer by default. Ask the person; if they agree to upload the files, call again with cloud: Allowed."
                    : "Add --cloud Allowed to let Valbera's servers run it; the files are uploaded for the conversion.",
                Next = _arguments.OnMcpSurface ? "cloud: Allowed" : "--cloud Allowed",
            };

        // no skill for the inputs: an unknown file type points to detect, else to the command
        private static CliError NoSkillError(string message, FileInput[] inputs, string[] paths = null)
        {
            // Each input carries its index so the matching path can be found; the first input
            // without a file type decides the UnknownFileType error.
            var unidentified = inputs.Select((input, i) => (input, i)).FirstOrDefault(e => e.input.FileTypeId is null);
            if (unidentified.input is not null)
            {
                // When paths are absent or shorter than the inputs, the detect hint is given
                // without a file path.
                var path = paths is not null && unidentified.i < paths.Length ? paths[unidentified.i] : null;
                return new CliError
                {
                    Code = CliErrorCode.UnknownFileType,
                    Message = message,
                    Hint = "Valbera does not recognise the file type. 'lordaza detect <file>' shows what it found.",
                    Next = path is not null ? $"lordaza detect \"{path}\"" : "lordaza detect <file>"
                };
            }
            // When every input has a type, the error points to the command and to the skills page
            // for the first input's type.
            return new CliError
            {
                Code = CliErrorCode.NoSkill,
                Message = message,
                Hint = "Check the command (-c), e.g. \"convert to jpg\"; the file type's page lists what is possible.",
                Url = DetectCommand.SkillsUrlFor(inputs.FirstOrDefault()?.FileTypeId)
            };
        }

        // --dry-run: prepare the blueprint the way the real run is prepared, and
        // report it, without creating a solution, processing or connecting
        private int DryRun(Recipe recipe, Blueprint blueprint, BlueprintAlternative alternative, FileInput[] fileInputs, string[] filePaths, CliError gateError)
        {
            // Each dry-run input pairs fileInputs[i] with filePaths[i], relying on their shared
            // order.
            var dryRun = new CliDryRun
            {
                Inputs = fileInputs.Select((f, i) => new CliDryRunInput { Path = filePaths[i], FileType = f.FileTypeId }).ToList()
            };
            Result.DryRun = dryRun;

            var skillManifest = blueprint.GetManifest(alternative.FullId);
            // Each step's skill is resolved the same three ways as in PrepareRecipeStep: an
            // explicit SkillId, the matching step of a Recipe sequence skill, or the chosen
            // alternative itself.
            foreach (var (step, stepIndex) in recipe.RecipeSequence.Select((e, i) => (e, i)))
            {
                // the skill the step runs and its option defaults, as the runner resolves them
                string skillId;
                Dictionary<string, object> skillDefaults;
                if (step.SkillId is { } skillIdFromStep)
                {
                    skillId = skillIdFromStep;
                    skillDefaults = blueprint.GetPlatformAlternatives().FirstOrDefault(e => e.FullId == step.SkillId)?.CommandMatch?.Options;
                }
                else if (alternative.FullId.StartsWith("Recipe") && skillManifest is SequenceSkillManifest sequence && stepIndex < sequence.SequenceSteps.Length
                    && sequence.SequenceSteps[stepIndex] is SkillStep skillStep)
                {
                    // Only the first of the step's skill ids is taken.
                    skillId = skillStep.SkillIds.First();
                    skillDefaults = skillStep.ParameterDefaults;
                }
                else
                {
                    skillId = alternative.FullId;
                    skillDefaults = alternative.CommandMatch?.Options;
                }
                // A skill id without a manifest in the blueprint falls back to the chosen
                // alternative's manifest.
                var skill = blueprint.GetManifest(skillId) ?? skillManifest;

                Dictionary<string, object> resolved;
                try
                {
                    // The command options come first, then the skill's own defaults; if building
                    // the model throws, the raw step parameters, or an empty set, are reported
                    // instead.
                    resolved = step.GetParameterModel(skill.GetParameters(), new[] { skillDefaults, skill.ParameterDefaults }).Dictionary;
                }
                catch (Exception)
                {
                    resolved = step.Parameters ?? new Dictionary<string, object>();
                }

                // the schema's defaults on top, the required ones present, ranges and
                // allowed values enforced, and nested structs put back together
                resolved = ParameterValidator.Resolve(ParameterSchemaMapper.Map(skill), resolved);

                // A single-step recipe shows the command the blueprint matched, falling back to
                // the step's text; multi-step recipes show each step's own command.
                dryRun.Steps.Add(new CliDryRunStep
                {
                    Command = stepIndex == 0 && recipe.RecipeSequence.Count == 1
                        ? alternative.CommandMatch?.Match ?? step.Command : step.Command,
                    Skill = skillId,
                    Plugin = skill.PluginId,
                    Cloud = skill.GetIsCloudSkill(),
                    Parameters = resolved.ToDictionary(p => p.Key, p => DryRunValue(p.Value)),
                });
            }

            // An empty or special output directory is left out of the report.
            if (!string.IsNullOrEmpty(recipe.OutputDirectory) && !OutputParser.IsSpecialDirectory(recipe.OutputDirectory))
            {
                dryRun.OutputDirectory = recipe.OutputDirectory;
            }

            // the input checks a real run makes before it becomes a job...
            if (gateError is not null)
            {
                // The gate error is reported only after the plan is built, so Result.DryRun still
                // shows the steps while the exit code reflects the refusal.
                return Fail(gateError);
            }
            var firstMissing = filePaths.FirstOrDefault(p => !File.Exists(p));
            if (firstMissing is not null)
            {
                return Fail(CliError.Usage($"Can't find '{firstMissing}'. File might have been moved or renamed?"));
            }
            // a cloud skill the run would refuse under --cloud Disallowed
            if (dryRun.Steps.Any(s => s.Cloud) && _arguments.CloudPolicy == CloudPolicy.Disallowed)
            {
                return Fail(CloudDisallowedError());
            }

            // WouldRun is set only when none of the three checks above refused.
            dryRun.WouldRun = true;
            // The text summary is printed only outside JSON and headless mode; struct values are
            // printed as JSON.
            if (!_arguments.Json && _arguments.LogLevel != LogLevel.Headless)
            {
                foreach (var step in dryRun.Steps)
                {
                    AlertHelpers.ShowInfo($"Would run {step.Skill} ({(step.Cloud ? "on Valbera's servers" : "on this computer")}) for \"{step.Command}\"");
                    foreach (var (name, value) in step.Parameters)
                    {
                        AlertHelpers.ShowInfo($"  {name}: {(value is IDictionary<string, object> ? System.Text.Json.JsonSerializer.Serialize(value) : value)}");
                    }
                }
                // For example, one input prints "1 file" and three print "3 files".
                AlertHelpers.ShowInfo($"{fileInputs.Length} file{(fileInputs.Length == 1 ? "" : "s")}; nothing was run (--dry-run).");
            }
            return 0;
        }

        // flat values pass through, structs become dictionaries, anything else
        // prints as its string
        private static object DryRunValue(object value) => value switch
        {
            null => null,
            string or bool or int or long or double or float or decimal => value,
            ParameterModel structModel => structModel.Dictionary.ToDictionary(p => p.Key, p => DryRunValue(p.Value)),
            Dictionary<string, object> fields => fields.ToDictionary(p => p.Key, p => DryRunValue(p.Value)),
            _ => value.ToString(),
        };

        internal RunModel GetRunModel(Solution solution)
        {
            // The precedence is the recipe's template, then the last job's manifest default, then
            // the built-in default, so for a multi-step recipe the final step's default names the
            // outputs.
            var job = solution.Jobs.Last();
            var outputPathTemplateString = solution.Recipe.OutputPathTemplate ?? job.Manifest.DefaultPathTemplate ?? Core.Properties.Resources.DefaultPathTemplate;
            var pathTemplateParser = new PathTemplateParser();
            var outputPathTemplate = pathTemplateParser.Parse(outputPathTemplateString);
            var outputFileNameConflictStrategy = solution.Recipe.OutputFileNameConflictStrategy;

            return new RunModel
            {
                OutputDirectory = solution.Recipe.OutputDirectory,
                OutputFileNameConflictStrategy = outputFileNameConflictStrategy,
                PathTemplate = outputPathTemplate
            };
        }

        private async Task<FileInput[]> GetFileInputs()
        {
            var inputPaths = _arguments.InputPaths;
            var inaccessibleDirectories = new List<string>();
            // isAdded always returns false, so no input is skipped as already added; directories
            // that can't be read are collected and reported together in one message that names the
            // terminal app.
            var inputs = await FileInputFactory.CreateFileInputs(
                inputPaths,
                isAdded: _ => false,
                workingDirectory: _arguments.WorkingDirectory,
                recursiveSearch: _arguments.InputRecursive,
                inaccessibleDirectories: inaccessibleDirectories);
            var access = FileInputFactory.InaccessibleDirectoriesMessage(inaccessibleDirectories, "the terminal app you run Valbera from");
            if (access is not null)
            {
                _logger.Error(access);
            }
            // Ensure that we can read the files
            FileInput[] fileSystemFiles = inputs.Where(e => e.FileMatchType == FileTypeDetector.FileMatchType.FileSystem).ToArray();
            // Inputs whose match type is FileSystem are treated as unreadable: only the first
            // one's path is logged, and all of them are dropped from the result.
            if (fileSystemFiles != null && fileSystemFiles.Length > 0)
            {
                var path = await fileSystemFiles.First().GetContentPathAsync();
                _logger.Error($"Valbera is unable to access the path \"{path}\". Ensure that the file is not used by another program and that you are allowed to access it.");
            }

            return inputs.Where(e => e.FileMatchType != FileTypeDetector.FileMatchType.FileSystem).ToArray();
        }

        /// <summary>
        /// An unrecognised file's null type id stays in the list and sorts first under the default
        /// string ordering.
        /// </summary>
        private string[] GetFileTypeIds(FileInput[] inputFiles) => inputFiles.Select(e => e.FileTypeId).Distinct().OrderBy(f => f).ToArray();

        /// <summary>
        /// Carries what one prepared step hands to the next: its validation errors, the cardinality
        /// so far, and the file types it produces.
        /// </summary>
        public class PrepareRecipeStepResult
        {
            public PrepareRecipeStepResult(ValidationError[] validationErrors, Cardinality cardinality, string[] produces)
            {
                ValidationErrors = validationErrors;
                Cardinality = cardinality;
                Produces = produces;
            }

            public ValidationError[] ValidationErrors { get; set; }
            public Cardinality Cardinality { get; set; }
            public string[] Produces { get; set; }
        }

        private async Task<ValidationError[]> PrepareRecipe(Recipe recipe, Blueprint blueprint, FileInput[] fileInputs)
        {
            // Each step is prepared with the previous step's result, so steps are handled strictly
            // in order; the per-step error arrays are flattened at the end.
            var errors = new List<ValidationError[]>();
            PrepareRecipeStepResult previous = null;

            foreach (var (step, stepIndex) in recipe.RecipeSequence.Select((e, i) => (e, i)))
            {
                previous = await PrepareRecipeStep(step, blueprint, fileInputs, stepIndex, previous);
                errors.Add(previous.ValidationErrors);
            }

            return errors.SelectMany(e => e).ToArray();
        }

        public Cardinality GetCardinality(AbstractSkillManifest manifest, int stepIndex, PrepareRecipeStepResult previous, ParameterModel parameterModel)
        {
            // The first step uses the skill's own cardinality; later steps join it with the
            // accumulated one, so the result reflects every step so far. A null manifest gives
            // Cardinality.Default.
            if (manifest is not null)
            {
                var cardinality = manifest.GetCardinality(parameterModel);
                return (stepIndex == 0) ? cardinality : Cardinality.Join(previous.Cardinality, cardinality);
            }

            return Cardinality.Default;
        }

        private async Task<PrepareRecipeStepResult> PrepareRecipeStep(RecipeStep step, Blueprint blueprint, FileInput[] fileInputs, int stepIndex, PrepareRecipeStepResult previous)
        {
            string skillId;
            Dictionary<string, object> commandOptions;

            // An explicit SkillId wins; its options come from the blueprint alternative with the
            // same id, and stay null if there is no such alternative.
            if (step.SkillId != null)
            {
                skillId = step.SkillId;
                commandOptions = blueprint.GetPlatformAlternatives().Where(e => e.FullId == step.SkillId).Select(e => e.CommandMatch).FirstOrDefault()?.Options;
            }
            else
            {
                // Without a SkillId the first alternative decides: a Recipe sequence skill
                // supplies the step at this index, and any other alternative is itself the skill.
                var fullId = blueprint.GetPlatformAlternatives().First();

                if (fullId.FullId.StartsWith("Recipe"))
                {
                    if (blueprint.GetManifest(fullId.FullId) is SequenceSkillManifest sequence)
                    {
                        // stepIndex indexes SequenceSteps directly, so the recipe's steps must
                        // line up with the sequence; a step that is not a SkillStep, or a Recipe
                        // alternative without a sequence manifest, ends in FatalException.
                        var alternative = sequence.SequenceSteps[stepIndex];
                        commandOptions = alternative.ParameterDefaults;
                        if (alternative is SkillStep skillStep)
                        {
                            skillId = skillStep.SkillIds.First();
                        }
                        else
                        {
                            throw new FatalException();
                        }
                    }
                    else
                    {
                        throw new FatalException();
                    }
                }
                else
                {
                    skillId = fullId.FullId;
                    commandOptions = fullId.CommandMatch.Options;
                }
            }

            var manifest = blueprint.GetManifest(skillId);

            // The resolved id is written back, so later readers of the recipe see an explicit
            // SkillId for this step.
            step.SkillId = skillId;
            AbstractSkill skill;
            try
            {
                // GetSkill loads the skill and PrepareResources readies its resources, both
                // observing _token; an ArgumentException from either is shown and turned into
                // FatalException.
                using (var manager = new ProgressBarManager(true, _arguments.HideProgressBars, minMillisecondsPerBar: 2000))
                {
                    var progressBar = manager.Spawn("Updating Skill");
                    var progress = ((IProgress<int>)progressBar);
                    skill = await manifest.GetSkill(_token, progress);
                    await skill.PrepareResources(_token, progress);
                }
            }
            catch (ArgumentException ex)
            {
                AlertHelpers.ShowException(ex, _arguments);
                throw new FatalException();
            }

            var parameters = manifest.GetParameters();
            // The model is built from the step's values, the command options and the manifest
            // defaults; any command options are also read into the matching parameter objects.
            var parameterModel = step.GetParameterModel(parameters, new[] { commandOptions, manifest.ParameterDefaults });
            if (commandOptions != null && commandOptions.Any())
            {
                var pm = new ParameterModel(commandOptions);
                parameters.Where(e => commandOptions.ContainsKey(e.Id)).ForEach(e => e.ReadValues(pm));
            }
            // The given values are copied before PrepareDefaults, which receives the inputs only
            // for the first step; for command-line parameters they are written back afterwards, so
            // defaults can't replace what was typed.
            var given = step.Parameters?.ToDictionary(p => p.Key, p => p.Value) ?? new Dictionary<string, object>();
            await skill.PrepareDefaults(parameterModel, stepIndex == 0 ? fileInputs : null);
            if (_arguments.ParametersFromCommandLine)
            {
                foreach (var (id, value) in given)
                {
                    parameterModel.Dictionary[id] = value;
                }
            }

            // The types and count describe this step's input: the real inputs for step 0, and the
            // previous step's output after that.
            string[] fileTypes = GetFileInputTypes(fileInputs, stepIndex, previous);
            var fileCount = GetFileInputCount(fileInputs, stepIndex, previous);

            // Reset adjusts each parameter to these types and count; visibility is then judged on
            // a clone, so writing every value there doesn't put hidden parameters into the real
            // model.
            parameters.ForEach(e => e.Reset(parameterModel, fileTypes, fileCount));

            var clonedModel = parameterModel.Clone();

            parameters.ForEach(e => e.WriteValues(clonedModel));

            var visibleParameters = GetVisibleParameters(parameters, clonedModel, fileTypes, fileCount);

            // Only visible parameters, or ones the model already held, write their values back,
            // and that model becomes the step's Parameters.
            parameters
                .Where(e => visibleParameters.Contains(e) || parameterModel.Dictionary.ContainsKey(e.Id))
                .ForEach(e => e.WriteValues(parameterModel));

            step.Parameters = parameterModel.Dictionary;

            // Hidden parameters are not validated; each error is stamped with its step index so
            // that messages can tell the steps apart.
            var errors = visibleParameters.SelectMany(e => e.Validate()).ToArray();
            foreach (var error in errors)
            {
                error.StepIndex = stepIndex;
            }

            // The cardinality and produced types are computed from the final model and carried to
            // the next step.
            var cardinality = GetCardinality(manifest, stepIndex, previous, parameterModel);
            var produces = manifest.GetProduces(fileTypes, parameterModel);

            return new PrepareRecipeStepResult(errors, cardinality, produces);
        }

        private string[] GetFileInputTypes(FileInput[] fileInputs, int stepIndex, PrepareRecipeStepResult previous)
            => stepIndex == 0 ? fileInputs.Select(e => e.FileTypeId).Distinct().ToArray() : previous.Produces;

        /// <summary>
        /// Step 0 uses the real count. Later steps give 2 when the previous cardinality is
        /// any-to-many, or when there are several inputs and it is not any-to-one, and 1 otherwise.
        /// For example, three inputs after a step that is neither give 2, while the same inputs
        /// after an any-to-one step give 1.
        /// </summary>
        private int GetFileInputCount(FileInput[] fileInputs, int stepIndex, PrepareRecipeStepResult previous)
            => stepIndex == 0
            ? fileInputs.Length
            : previous.Cardinality.IsAnyToMany || (fileInputs != null && fileInputs.Length > 1 && !previous.Cardinality.IsAnyToOne) ? 2 : 1;

        private List<IParameter> GetVisibleParameters(List<IParameter> parameters, ParameterModel model, string[] fileTypes, int fileCount)
        {
            // The evaluator is built at most once, and only if some parameter has a ShowIf
            // expression.
            var lazyEvaluator = new Lazy<ExpressionEvaluator>(() => new ExpressionEvaluator(model, fileTypes, fileCount));

            return parameters.Where(e => string.IsNullOrEmpty(e.ShowIfExpression) || AllowedToShow(e)).ToList();

            bool AllowedToShow(IParameter parameter)
            {
                try
                {
                    // An expression that fails to evaluate hides its parameter; the exception is
                    // shown only in debug mode.
                    return lazyEvaluator.Value.Eval<bool>(parameter.ShowIfExpression);
                }
                catch (Exception ex)
                {
                    AlertHelpers.ShowExceptionIfDebug(ex, _arguments);
                    return false;
                }
            }
        }

    }
}
