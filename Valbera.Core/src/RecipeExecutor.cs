/*
 * Prepares and runs one recipe over a set of file inputs. InitAsync must come first: it stores the
 * recipe and inputs and starts run tracking. It then checks activation, inputs and recipe, and
 * fetches a blueprint, expanding the recipe and fetching again when the sequence expands. Next it
 * builds the Solution, checks cardinality and cloud consent, and creates, validates and prepares
 * the runner, storing its cost. RunAsync then runs that runner and reports the outcome. A failure
 * in either phase is recorded with the cancellation state and manifest id before it is rethrown.
 */
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Meta;
using Valbera.Core.PathTemplates;
using Valbera.Core.Plugins;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Recipes;
using Valbera.Core.Settings;
using Valbera.Core.Telemetry;
using Valbera.Core.Utils;
using Valbera.Integration;

using Valbera.Integration.Exceptions;
using Valbera.Integration.Utils;
using Valbera.License.Client;

namespace Valbera.Core;

public class RecipeExecutor : IRecipeExecutor
{
	private readonly IActivationService _activationService;
	private readonly AbstractPluginManager _pluginManager;
	private readonly ITelemetryService _telemetryService;
	private readonly ICreditService _creditService;
	private readonly IShowLoading _showLoading;
	private readonly ISettingsService _settingsService;
	private readonly ICloudConcentService _cloudConcentService;
	private readonly Func<Solution, AbstractRunner> _runnerFactory;
	private readonly bool _forceCloud;
	private readonly bool _isPreview;
	/// <summary>
	/// Created once per executor and shared by InitAsync and RunAsync, so both phases report into
	/// the same run, and RunId reads from it.
	/// </summary>
	private readonly RunTracker _run;
	public Solution Solution { get; set; }
	public Blueprint Blueprint { get; set; }
	public AbstractRunner Runner { get; set; }
	public ApiGetSolutionCostResponse? Cost { get; set; }

	private Recipe _recipe;
	private FileInput[] _fileInputs;
	private string _fileInputsJoined;
	private string[] _fileTypeIds;
	private AbstractSkillManifest _manifest;
	/// <summary>
	/// The first job's cardinality, read once the Solution exists and used only by
	/// ValidateCardinality.
	/// </summary>
	private Cardinality _cardinality;

	public RecipeExecutor(
		IActivationService activationService,
		AbstractPluginManager pluginManager,
		ITelemetryService telemetryService,
		ICreditService creditService,
		IShowLoading showLoading,
		ISettingsService settingsService,
		ICloudConcentService cloudConcentService,
		Func<Solution, AbstractRunner> runnerFactory,
		bool forceCloud,
		bool isPreview = false)
	{
		_activationService = activationService;
		_pluginManager = pluginManager;
		_telemetryService = telemetryService;
		_creditService = creditService;
		_showLoading = showLoading;
		_settingsService = settingsService;
		_cloudConcentService = cloudConcentService;
		_forceCloud = forceCloud;
		_isPreview = isPreview;
		_runnerFactory = runnerFactory;
		_run = new RunTracker(telemetryService, settingsService);
	}

	/// <summary>
	/// Valid only after InitAsync has built Solution; First throws if the solution has no jobs.
	/// </summary>
	public string FullId => Solution.Jobs.First().Manifest.FullId;
	public Guid SessionId => Solution.SessionId;

	public async Task InitAsync(
		Recipe recipe,
		FileInput[] fileInputs,
		CancellationTokenSource? cts)
	{
		// The loading display stays up for the whole init, including the failure path, because it
		// is disposed only when the method exits.
		using var @_ = _showLoading.ShowLoading(null, null, cts);

		_recipe = recipe;
		_fileInputs = fileInputs;
		_fileTypeIds = _fileInputs.FileTypeIds();
		_fileInputsJoined = fileInputs.FileTypeIdsJoined();
		// Tracking starts before any validation so that validation failures are also recorded by
		// the catch below.
		StartTracking();
		try
		{
			await InitRunAsync(cts);
		}
		catch (Exception ex)
		{
			// _manifest is still null when the failure happens before the blueprint match, so a
			// null manifest id is reported in that case.
			_run.CompleteWith(ex, cts?.IsCancellationRequested ?? false, _manifest?.FullId);
			throw;
		}
	}

	private async Task InitRunAsync(CancellationTokenSource? cts)
	{
		await _activationService.EnsureActivationAsync(true);

		// ValidateInputs runs first so an empty input list fails with "No inputs" before
		// ValidateRecipe awaits the first input's content path.
		await ValidateInputs();
		await ValidateRecipe();

		Blueprint = await _pluginManager.GetBlueprintAsync(
			_recipe,
			_fileTypeIds,
			_activationService.CurrentId,
			"en",
			_forceCloud);

		var match = await ValidateBlueprint();

		// When ExpandRecipeSequence returns a recipe, it replaces the current one, and the
		// blueprint is fetched and validated again for it. A null result keeps the original recipe
		// and blueprint.
		var newRecipe = _recipe.ExpandRecipeSequence(
			match.FullId,
			Blueprint.GetManifest(match.FullId));

		if (newRecipe != null)
		{
			_recipe = newRecipe;
			Blueprint = await _pluginManager.GetBlueprintAsync(
				_recipe,
				_fileTypeIds,
				_activationService.CurrentId,
				"en",
				_forceCloud);

			match = await ValidateBlueprint();
		}

		// Taken from the final blueprint, so after an expansion it reflects the expanded recipe's
		// match.
		_manifest = Blueprint.GetManifest(match.FullId);

		Solution = new Solution(new FileInputCollection(_fileInputs), Blueprint, _recipe, _creditService);

		// Only the first job's cardinality is checked, so Solution.Jobs must be non-empty here.
		_cardinality = Solution.Jobs.First().Cardinality;
		ValidateCardinality();
		// Consent is settled before the runner is created, so a refusal stops init without
		// building a runner.
		await EnsureCloudConcent();

		Runner = _runnerFactory(Solution);

		await ValidateSkill();
		// Preparation runs last, after the runner's own validation passes, and its result becomes
		// Cost.
		await PrepareSkill(Solution.GetParameterModel(), cts);

		StopTracking();
	}

	public Guid RunId => _run.RunId;

	/// <summary>
	/// Requires a successful InitAsync; Runner is unset until then.
	/// </summary>
	public async Task RunAsync(CancellationToken ct)
	{
		try
		{
			await Runner.Run(ct);
		}
		catch (Exception ex)
		{
			_run.CompleteWith(ex, ct.IsCancellationRequested, _manifest?.FullId);
			throw;
		}
		// A normal return is not reported as plain success: the outcome is derived from each job's
		// state and exception, along with whether cancellation was requested.
		_run.CompleteWithJobs(
			Runner.JobResults.Select(j => (j.State, (Exception?)j.Exception)),
			ct.IsCancellationRequested,
			_manifest?.FullId);
	}

	private void StartTracking()
	{
		_run.Start(
			_recipe.Name,
			_fileInputsJoined,
			_fileInputs.Length,
			_isPreview);
	}

	private void StopTracking()
	{
	}

	private async Task EnsureCloudConcent()
	{
		// The && chain short-circuits, so the prompt appears only for a cloud skill when the
		// setting has not recorded consent. The argument tells the prompt whether more than one
		// file is involved, and a refusal throws CloudConcentException.
		var needConcent =
			_manifest.GetIsCloudSkill()
			&& !_settingsService.Current.HasConsentedForCloudSkills
			&& !await _cloudConcentService.AskForCloudConsent(_fileInputs.Length > 1);

		if (needConcent)
			throw new CloudConcentException();
	}

	private async Task ValidateSkill()
	{
		// A null or empty message list passes; otherwise all error texts are joined, one per line,
		// into a single ValidationException.
		var validationMessages = await Runner.ValidateAsync();

		if ((validationMessages != null) && validationMessages.Any())
			throw new ValidationException(string.Join(Environment.NewLine, validationMessages.Select(e => e.ErrorText).ToArray()));
	}

	private async Task PrepareSkill(ParameterModel parameterModel, CancellationTokenSource? cts)
	{
		var progress = new Progress<int>();
		using (_showLoading.ShowLoading("Preparing", progress, cts))
		{
			Cost = await Runner.Prepare(progress, parameterModel, cts?.Token ?? CancellationToken.None);
		}
	}

	/// <summary>
	/// Validates the recipe
	/// </summary>
	private async Task ValidateRecipe()
	{
		// Checks run in order and the first failure throws; each check after this empty-recipe one
		// also sends a "blocked" telemetry event with its reason code.
		if ((_recipe?.RecipeSequence == null) || !_recipe.RecipeSequence.Any())
			throw new ValidationException($"Empty recipe");

		if (_recipe.OutputDirectory.IsNullOrEmpty())
		{
			_telemetryService.TrackEvent("blocked", TelemetryCategory.Usage,
				new Dictionary<string, string> { ["reason"] = "missing_output_directory", ["kind"] = "validation" });
			throw new ValidationException("You have to specify an output directory.");
		}

		var defaultOutputDirectory = _recipe.OutputDirectory;
		var firstInput = _fileInputs.FirstOrDefault();
		// The configured directory is resolved against the first input's content path. That
		// resolved path, not the raw setting, is what gets checked for existence, optical drive
		// and write access.
		var actualOutputDirectory = AbstractRunner.GetOutputDirectory(defaultOutputDirectory, await firstInput?.GetContentPathAsync());

		if (!Directory.Exists(actualOutputDirectory))
		{
			_telemetryService.TrackEvent("blocked", TelemetryCategory.Usage,
					new Dictionary<string, string> { ["reason"] = "invalid_output_directory", ["kind"] = "validation" });
			throw new ValidationException(OutputParser.MissingOutputDirectoryMessage(actualOutputDirectory));
		}

		if (AbstractRunner.IsOnOpticalDrive(actualOutputDirectory))
		{
			_telemetryService.TrackEvent("blocked", TelemetryCategory.Usage,
					new Dictionary<string, string> { ["reason"] = "optical_output_directory", ["kind"] = "validation" });
			throw new ValidationException(
				$"Valbera can't save to a CD or DVD drive ('{actualOutputDirectory}'). Choose another output folder.");
		}

		// A null result means the directory is writable; any returned text is thrown as the
		// validation message.
		var writeError = DiskFull.WhyNotWritable(
			actualOutputDirectory,
			$"You don't have permissions to write to the selected directory '{actualOutputDirectory}'.");
		if (writeError != null)
		{
			_telemetryService.TrackEvent("blocked", TelemetryCategory.Usage,
					new Dictionary<string, string> { ["reason"] = "no_access_to_output_directory", ["kind"] = "validation" });
			throw new ValidationException(writeError);
		}


		if (_recipe.OutputPathTemplate.IsNullOrEmpty())
		{
			_telemetryService.TrackEvent("blocked", TelemetryCategory.Usage,
				new Dictionary<string, string> { ["reason"] = "missing_path_template", ["kind"] = "validation" });
			throw new ValidationException("'You have to specify a path template.");
		}

		if (_recipe.OutputPathTemplate.IsNullOrEmpty() || !new PathTemplateParser().Validate(_recipe.OutputPathTemplate))
		{
			_telemetryService.TrackEvent("blocked", TelemetryCategory.Usage,
				new Dictionary<string, string> { ["reason"] = "invalid_path_template", ["kind"] = "validation" });
			throw new ValidationException($"'{_recipe.OutputPathTemplate}' is not a valid path template.");
		}
	}

	private async Task ValidateInputs()
	{
		// assumption: input list will not contain stdin input at this stage.
		await Task.WhenAll(_fileInputs.Select(e => e.EnsureAccess()));

		// An empty array passes the concurrent access step trivially and is rejected here.
		if (!_fileInputs.Any())
		{
			throw new ValidationException("No inputs");
		}

		// Content paths are resolved concurrently, and each missing file keeps its FileInput so
		// the exception can carry the inputs to report.
		var inputFilesNotFound = (await Task.WhenAll(_fileInputs.Select(async e => (filePath: await e.GetContentPathAsync(), fileInput: e))))
			.Where(e => !File.Exists(e.filePath))
			.ToArray();

		if (inputFilesNotFound.Any())
		{
			_telemetryService.TrackEvent("blocked", TelemetryCategory.Usage,
				new Dictionary<string, string> { ["reason"] = "cant_find_file", ["kind"] = "validation" });
			// One missing file adds nothing after its name; two add " and 1 other file"; three add
			// " and 2 other files". The closing sentence becomes plural from two files up.
			throw new FileValidationException(
				$"Can't find '{Path.GetFileName(inputFilesNotFound.First().filePath)}'" +
				$"{(inputFilesNotFound.Length > 1 ? $" and {inputFilesNotFound.Length - 1} other file{(inputFilesNotFound.Length > 2 ? "s" : "")}" : "")}. " +
				 $"File{(inputFilesNotFound.Length > 1 ? "s" : null)} might have been moved or renamed?",
				inputFilesNotFound.Select(e => e.fileInput).ToArray());
		}
	}

	private async Task<BlueprintAlternative?> ValidateBlueprint()
	{
		// blueprint has to have at least one alternative to handle input.
		var match = Blueprint.GetPlatformAlternatives().FirstOrDefault();

		// Only the first platform alternative is used as the match.
		if (match == null)
			throw BlueprintException.NoAlternatives(_recipe, _fileTypeIds, Blueprint);

		// Every input's file type id must be handled by the blueprint, even though only one
		// alternative was picked.
		var inputFilesNotMatchedByBlueprint = _fileInputs
			.Where(e => !Blueprint.CanHandleFileType(e.FileTypeId))
			.ToArray();

		if (inputFilesNotMatchedByBlueprint.Any())
		{
			var fileCount = inputFilesNotMatchedByBlueprint.Count();
			_telemetryService.TrackEvent("blocked", TelemetryCategory.Usage,
				new Dictionary<string, string> { ["reason"] = "files_not_matched_by_blueprint", ["kind"] = "validation" });
			// One unmatched file ends the message with "."; two end it with " and 1 other file";
			// three end it with " and 2 other files".
			throw new FileValidationException($"Can't find a matching '{match?.CommandMatch?.Match}' skill for '{await inputFilesNotMatchedByBlueprint.First().GetContentPathAsync()}'" + 
				$"{(fileCount > 1 ? $" and {fileCount - 1} other file{(fileCount > 2 ? "s" : "")}" : ".")}", 
				inputFilesNotMatchedByBlueprint);
		}

		return match;
	}

	private void ValidateCardinality()
	{
		// A skill flagged as needing at least two inputs rejects a single file.
		if (_cardinality.IsAtLeastTwoToOne && _fileInputs.Length < 2)
		{
			_telemetryService.TrackEvent("blocked", TelemetryCategory.Usage,
				new Dictionary<string, string> { ["reason"] = "skill_requires_two_or_more_files", ["kind"] = "validation" });
			throw new ValidationException("This skill requires 2 or more files.");
		}

		// Several inputs to a skill with neither cardinality flag set need the current product to
		// allow batch processing. For example, two files with batch processing off throw here.
		if (!_cardinality.IsAtLeastTwoToOne
			&& !_cardinality.IsAtLeastXToOne
			&& _fileInputs.Length > 1
			&& !_activationService.Current.CurrentProduct.AllowBatchProcessing)
		{
			throw new NotAllowedToConvertMoreThanOneException(_recipe.Verb.ToLower());
		}
	}
}
