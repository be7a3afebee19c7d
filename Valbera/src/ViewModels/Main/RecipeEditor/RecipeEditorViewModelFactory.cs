/*
 * Builds recipe editor view models from a command URI, from typed command text, or from a ready
 * recipe. Every path ends in FromRecipe. FromRecipe fetches a plugin blueprint, asking about a
 * download when dependencies are missing, and then initialises a new editor bound to the host
 * screen. Unmatched commands are first searched if they are short, and otherwise parsed into a
 * recipe while a loading indicator stays up. Services come from the Splat locator at construction,
 * except in the Avalonia designer, where they stay null.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Annotations;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Core.Search;
using Valbera.Core.Telemetry;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Utils;
using ReactiveUI;
using Serilog;
using Splat;

namespace Valbera.ViewModels.Main.RecipeEditor;

public class RecipeEditorViewModelFactory
{
	private readonly IRoutingScreen _hostScreen;

	[Locate] private readonly SessionData               _session;
	[Locate] private readonly MainWindowController      _mainWindowController;
	[Locate] private readonly AbstractPluginManager     _pluginManager;
	[Locate] private readonly ProgramArgs               _args;
	[Locate] private readonly TelemetrySearchRecorder   _telemetrySearchRecorder;
	[Locate] private readonly IMessageBoxService        _messageBoxService;
	[Locate] private readonly IUpdateService            _updateService;
	[Locate] private readonly IShowLoading              _showLoading;
	[Locate] private readonly IPlatformService          _platformService;
	[Locate] private readonly IRecipeParserService      _recipeParserService;
	[Locate] private readonly IActivationService        _activationService;
	[Locate] private readonly ITelemetryService         _telemetryService;

	/// <summary>
	/// The thinking label is shown while LLM-bound commands are searched or parsed.
	/// </summary>
	public const string UxLlmIsThinking = "Valbera AI is thinking";
	public const string UxLlmIsCoding   = "Valbera AI is coding";

	public RecipeEditorViewModelFactory(IRoutingScreen hostScreen)
		: this()
	{
		_hostScreen = hostScreen;
	}

	/// <summary>
	/// In design mode no service is resolved, so every service field stays null; this constructor
	/// alone also leaves _hostScreen null.
	/// </summary>
	public RecipeEditorViewModelFactory()
	{
		if (!Design.IsDesignMode)
		{
			_session                 = Locator.Current.GetService<SessionData>();
			_mainWindowController    = Locator.Current.GetService<MainWindowController>();
			_pluginManager           = Locator.Current.GetService<AbstractPluginManager>();
			_args                    = Locator.Current.GetService<ProgramArgs>();
			_telemetrySearchRecorder = Locator.Current.GetService<TelemetrySearchRecorder>();
			_messageBoxService       = Locator.Current.GetService<IMessageBoxService>();
			_updateService           = Locator.Current.GetService<IUpdateService>();
			_showLoading             = Locator.Current.GetService<IShowLoading>();
			_platformService         = Locator.Current.GetService<IPlatformService>();
			_recipeParserService     = Locator.Current.GetService<IRecipeParserService>();
			_activationService       = Locator.Current.GetService<IActivationService>();
			_telemetryService        = Locator.Current.GetService<ITelemetryService>();
		}
	}

	public async Task<RecipeEditorViewModel> FromCommandUri(CommandUri commandUri, string[] fileTypeIds)
	{
		// The skill id from the URI is carried into the recipe, which the FromCommand path does
		// not do.
		return await FromRecipe(Recipe.FromCommand(commandUri.Command, commandUri.Subcommand, skillId: commandUri.SkillId), fileTypeIds);
	}

	public async Task<RecipeEditorViewModel> FromCommand(string command, string subcommand, bool isMatched, string? triggerType, string[] fileTypeIds)
	{
		if (triggerType != null)
		{
			_telemetrySearchRecorder.Trigger(triggerType, command, string.Join(";", fileTypeIds));
		}

		// A command counts as LLM-bound when it was not matched or when it begins with '@'; for
		// example, a matched "@summarize" still gets the thinking label and parser progress.
		var isLlmCommand = !isMatched || command.StartsWith('@');

		// The loading display gets this same source, while its token goes to the search and the
		// parser.
		var cts         = new CancellationTokenSource();
		// The cookie is disposed only when the method returns, so the indicator stays up across
		// FromRecipe, which adds its own "Preparing plugin..." layer.
		using var cookie = _showLoading.ShowLoading(isLlmCommand ? UxLlmIsThinking : null, isLlmCommand ? new RecipeParserProgress(command) : null, cts);

		if (isMatched)
		{
			// Just go
		}
		else
		{
			var searchResults = SearchResults.Empty();
			
			// Only commands of three words or fewer are searched; longer ones keep the empty
			// results and go straight to the parser.
			if (StringUtils.WordCount(command) <= 3)
			{
				searchResults = await _pluginManager.SearchEngine.GetSearchResults(command, fileTypeIds, cts.Token);
			}

			if (!searchResults.IsEmpty())
			{
				// The top result's display string replaces the typed text and is what gets stored
				// and turned into a recipe below.
				command = searchResults.Items.First().DisplayString;
			}
			else
			{
				try
				{
					// When there is no activation id, Guid.Empty is passed in its place.
					var recipe     = await _recipeParserService.ParseAsync(command, fileTypeIds, _activationService.CurrentId ?? Guid.Empty, cts.Token);
					// A parsed recipe returns from here, so LastCommand is not updated on this
					// path.
					return await FromRecipe(recipe, fileTypeIds);
				}
				catch (RecipeParserServiceException)
				{
					throw;
				}
			}
		}

		// This holds either the matched text or the text substituted from search.
		_session.LastCommand = command;

		return await FromRecipe(Recipe.FromCommand(command, subcommand), fileTypeIds);
	}

	/// <summary>
	/// The user is asked first; if the latest-version data has no URL they are told they are
	/// current, otherwise the update is downloaded and run.
	/// </summary>
	private async Task HandleClientUpdateRequired()
	{
		var response = await _messageBoxService
			.ShowYesNo("This skill requires that you update the Valbera client. Do you want to do that now?");

		if (response == MessageBoxButton.Yes)
		{
			var versionData = await _updateService.GetLatestVersion();

			if (string.IsNullOrWhiteSpace(versionData.Url))
			{
				await _messageBoxService
					.ShowInfo($"You have the latest version of Valbera.");
			}
			else
			{
				await _updateService.DownloadAndRunUpdate(_platformService, _showLoading, null, versionData);
			}
		}
	}

	[CanBeNull]
	public async Task<RecipeEditorViewModel> FromRecipe(Recipe recipe, string[] fileTypeIds)
	{
		Blueprint blueprint;
		try
		{
			using var cookie = _showLoading.ShowLoading("Preparing plugin...");
			// The loading cookie is scoped to the try block, so the indicator closes before any
			// dialog from the catch appears.
			blueprint = await _pluginManager.GetBlueprintAsync(recipe, fileTypeIds, _activationService.CurrentId);
		}
		catch (PluginDependencyException)
		{
			// Missing plugin dependencies are fixed only with consent. After the update the
			// blueprint is asked for once more, and an exception from that retry is not caught
			// here.
			var result = await _messageBoxService
				.ShowYesNo("There are components missing on your device. Would you like to download them?", title: "Missing components");

			if (result == MessageBoxButton.Yes)
			{
				// The plugin manager is initialised again before the single retry.
				await _pluginManager.InitAsync();
				using var cookie = _showLoading.ShowLoading("Preparing plugin...");
				blueprint = await _pluginManager.GetBlueprintAsync(recipe, fileTypeIds, _activationService.CurrentId);
			}
			else
			{
				// Declining rethrows the original dependency exception to the caller.
				throw;
			}
		}

		var recipeEditorViewModel = new RecipeEditorViewModel(_hostScreen);
		// Initialisation is awaited before the view model is returned, so callers get an editor
		// that is already set up.
		await recipeEditorViewModel.InitAsync(blueprint, recipe, 0);

		return recipeEditorViewModel;
	}
}
