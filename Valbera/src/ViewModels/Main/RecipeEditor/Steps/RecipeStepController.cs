/*
 * Loads one step of a recipe editor and keeps its view model in step with the loaded skill. A
 * command or blueprint is resolved to a skill manifest and skill, parameter controllers are built
 * for the manifest's parameters, and titles, help, notices, file type labels, preview and credits
 * are pushed into the step's view model. LoadCommandAsync turns a command into a blueprint and
 * hands it to LoadBlueprintAsync, which sets the shared state (_step, _commandMatch, _manifest,
 * _skill, _parameterControllers) that Update, GetRecipeStep, the preview methods and the
 * validators later read. Steps are chained through the editor model: a later step's input count,
 * file types, cardinality and input collection come from the previous skill step, so some changes
 * must be pushed forward. The volatile _disposed flag is checked after awaits while loading, so a
 * step removed mid-load stops writing to its view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Annotations;
using Valbera.Core.Plugins;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Plugins.Manifests.Commands;
using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Core.Recipes;
using Valbera.Core.Search;
using Valbera.Core.Storage;
using Valbera.Core.Telemetry;
using Valbera.Core.Utils;
using Valbera.ViewModels.Exceptions;
using Valbera.ViewModels.Main.RecipeEditor.Helpers;
using Valbera.ViewModels.Main.RecipeEditor.Previews;
using Valbera.ViewModels.Main.Search;
using Valbera.ViewModels.Menu;
using Valbera.ViewModels.Parameters;
using Valbera.ViewModels.Input;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.Integration.Meta;
using Valbera.Integration.Preview;
using Valbera.Integration.Utils;
using ReactiveUI;
using Valbera.Theme.ReactiveUi.Routing;
using Splat;
using Valbera.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.ViewModels.Dialogs;
using Valbera.Utils;
using Valbera.Theme.Helpers;
using Valbera.Theme.Utils;
using Valbera.Services;

namespace Valbera.ViewModels.Main.RecipeEditor.Steps
{
    public partial class RecipeStepController
    {
#pragma warning disable IDE1006
        /// <summary>
        /// Filled by the parameterless constructor from the Splat locator; in design mode the
        /// constructor returns first and all of these stay null.
        /// </summary>
        [Locate] private readonly IMessageBoxService _messageBoxService;
        [Locate] private readonly InputController _inputController;
        [Locate] private readonly IActivationService _activationService;
        [Locate] private readonly IUpdateService _updateService;
        [Locate] private readonly IPlatformService _platformService;
        [Locate] private readonly IShowLoading _showLoading;
        [Locate] private readonly AbstractPluginManager _pluginManager;
        [Locate] private readonly ProgramArgs _args;
        [Locate] private readonly TelemetrySearchRecorder _telemetrySearchRecorder;
        [Locate] private readonly ITelemetryService _telemetryService;
        [Locate] private readonly RecipeExecutorFactory _recipeExecutorFactory;
        [Locate] private readonly IRecipeParserService _recipeParserService;

        /// <summary>
        /// Outside design mode, the located services come from the Splat locator; the other
        /// constructors chain here first.
        /// </summary>
        private RecipeStepController()
        {
            // In the Avalonia designer the constructor returns before any lookup, so every located
            // field below is left null.
            if (Avalonia.Controls.Design.IsDesignMode) return;

            // The null-forgiving operator only silences nullable warnings; if a service is not
            // registered, the field is still null at run time.
            _messageBoxService = Splat.Locator.Current.GetService<IMessageBoxService>()!;
            _inputController = Splat.Locator.Current.GetService<InputController>()!;
            _activationService = Splat.Locator.Current.GetService<IActivationService>()!;
            _updateService = Splat.Locator.Current.GetService<IUpdateService>()!;
            _platformService = Splat.Locator.Current.GetService<IPlatformService>()!;
            _showLoading = Splat.Locator.Current.GetService<IShowLoading>()!;
            _pluginManager = Splat.Locator.Current.GetService<AbstractPluginManager>()!;
            _args = Splat.Locator.Current.GetService<ProgramArgs>()!;
            _telemetrySearchRecorder = Splat.Locator.Current.GetService<TelemetrySearchRecorder>()!;
            _telemetryService = Splat.Locator.Current.GetService<ITelemetryService>()!;
            _recipeExecutorFactory = Splat.Locator.Current.GetService<RecipeExecutorFactory>()!;
            _recipeParserService = Splat.Locator.Current.GetService<IRecipeParserService>()!;
        }
#pragma warning restore IDE1006

        private readonly RecipeStepViewModel _viewModel;
        private readonly RecipeEditorViewModel _editorModel;
        /// <summary>
        /// The manifest of the skill last loaded. LoadBlueprintAsync and Dispose attach and detach
        /// OnSkillEvent on it, so at most one manifest feeds telemetry from this step.
        /// </summary>
        private AbstractSkillManifest _manifest;
        /// <summary>
        /// The match shown in the UI and written back by GetRecipeStep. LoadBlueprintAsync sets it
        /// from the alternative or the step, then replaces it with the result of
        /// GetPresentationMatch.
        /// </summary>
        private CommandMatch _commandMatch;
        /// <summary>
        /// Set only when the loaded step named a skill id. GetRecipeStep saves this and not the
        /// resolved id, so a skill picked as the blueprint's first alternative is saved with a null
        /// SkillId.
        /// </summary>
        private string _specifiedSkillId;
        private AbstractSkill _skill;
        /// <summary>
        /// Stays null until a non-options manifest is loaded; several readers below check for null
        /// before use.
        /// </summary>
        private IParameterController[] _parameterControllers;
        private IPreviewController _previewController;
        private RecipeStepCreditController _creditController;
        /// <summary>
        /// The step passed to the last LoadBlueprintAsync. Its title, description, help flags and
        /// stored Parameters layer over manifest values in later calls.
        /// </summary>
        private RecipeStep _step;
        /// <summary>
        /// Volatile so that a flag written by Dispose is seen by a load continuation that resumes
        /// on another thread after an await.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Mapped from every change of the input source. The change content is ignored, and the
        /// editor model is queried afresh each time.
        /// </summary>
        private readonly IObservable<string[]> _inputFileTypeIdsObservable;
        private readonly IObservable<int> _inputCountObservable;
        /// <summary>
        /// Captured from the blueprint on each load, only for the debug menu.
        /// </summary>
        private CommandMatch[] _debugAlternativeSkills;
        private string _debugBlueprintXml;

        /// <summary>
        /// Chains to the private constructor first, so _inputController is set before the two
        /// observables are built from it. Each Connect call makes a separate subscription to the
        /// input source.
        /// </summary>
        public RecipeStepController(RecipeStepViewModel viewModel, RecipeEditorViewModel editorModel)
            : this()
        {
            _viewModel = viewModel;
            _editorModel = editorModel;
            _inputFileTypeIdsObservable = _inputController.InputSource.Connect().Select(_ => GetInputFileTypeIds());
            _inputCountObservable = _inputController.InputSource.Connect().Select(_ => GetInputFileCount());
        }

        /// <summary>
        /// The flag is set first so that loads still awaiting return early. Removing the handler
        /// keeps the manifest's event from calling back into a disposed step.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            if (_manifest != null)
            {
                _manifest.SkillEvent -= OnSkillEvent;
            }
        }

        public bool IsDisposed => _disposed;

        /// <summary>
        /// Must run before the view binds its commands. The LLM-refine, internal-URI and options
        /// commands are task-based, so ReactiveUI runs them as async commands.
        /// </summary>
        public void CreateCommands()
        {
            _viewModel.ContextMenuCommand = ReactiveCommand.Create<Control>(OnContextMenu);
            _viewModel.ListingContextMenuCommand = ReactiveCommand.Create<Control>(OnListingContextMenu);
            _viewModel.DeleteCommand = ReactiveCommand.Create<Control>(OnDelete);
            _viewModel.DebugMenuCommand = ReactiveCommand.Create<Control>(OnDebugMenu);
            _viewModel.LlmRefineCommand = ReactiveCommand.CreateFromTask<Control>(OnLlmRefine);
            _viewModel.InternalUriCommand = ReactiveCommand.CreateFromTask<string>((e) => OnInternalUriCommand(e));
            _viewModel.OptionsCommand = ReactiveCommand.CreateFromTask<Control>(OnOptions);
        }

        /// <summary>
        /// Works only for LLM-generated steps that have a command, a subcommand and a non-empty
        /// "Script" parameter; otherwise it returns silently.
        /// </summary>
        private async Task OnLlmRefine(Control sender)
        {
            var command = _commandMatch.Match;
            var subcommand = _viewModel.Subcommand;
            var scriptExpression = GetParameterModel().Value<string>("Script", null);

            if (!_viewModel.IsLlmGenerated ||
                string.IsNullOrEmpty(command) ||
                string.IsNullOrEmpty(subcommand) ||
                string.IsNullOrEmpty(scriptExpression))
            {
                return;
            }

            await _messageBoxService.ShowLlmRefine(command, subcommand, scriptExpression, async vM =>
            {
                // The dialog hands over null when it closes without a result, and the step is then
                // left as it is.
                if (vM == null)
                {
                    return;
                }

                // The generator becomes the command and the prompt the subcommand. With isMatched
                // true, Recipe.FromCommand builds the recipe and the parser is skipped.
                await LoadCommandAsync(vM.Generator, vM.Prompt, true);
            });
        }

        private void OnDebugMenu(Control sender)
        {
            // No menu appears before a load, or when the blueprint had no platform alternatives.
            if (_debugAlternativeSkills == null || !_debugAlternativeSkills.Any())
            {
                return;
            }

            var flyout = BuildDebugMenu();
            flyout.ShowAt(sender);
        }

        private MenuFlyout BuildDebugMenu()
        {
            var flyout = new MenuFlyout();

            var items = new List<MenuItemViewModel>();

            foreach (var commandMatch in _debugAlternativeSkills)
            {
                if (commandMatch == null)
                {
                    continue;
                }

                // Each entry is labelled with the skill id followed by its weight in parentheses.
                // Choosing one reloads the same blueprint with that skill id forced.
                var item = new MenuItemViewModel(commandMatch.SkillId + "(" + commandMatch.Weight + ")", _ =>
                {
#pragma warning disable CS4014
                    // Not awaited: the menu action returns at once, and any exception from the
                    // reload stays on the discarded task.
                    LoadBlueprintAsync(_viewModel.Blueprint, commandMatch.SkillId);
#pragma warning restore CS4014
                });
                items.Add(item);
            }

            if (!string.IsNullOrEmpty(_debugBlueprintXml))
            {
                var item = new MenuItemViewModel("Blueprint", _ =>
                {
                    // Path.GetTempFileName creates an empty file. Adding ".xml" gives a new,
                    // separate path whose extension lets the platform choose a viewer for the
                    // blueprint XML.
                    string tmpFile = Path.GetTempFileName() + ".xml";
                    File.WriteAllText(tmpFile, _debugBlueprintXml);
                    _platformService.OpenFile(tmpFile);
                });

                items.Add(item);
            }

            // The log id is read when the menu is built. The copy action uses that captured value
            // even if the blueprint changes later.
            var logId = _viewModel.Blueprint?.Recipe?.RecipeParserServiceLogId;
            if (logId != null)
            {
                items.Add(new MenuItemViewModel("Copy: RecipeParserServiceLogId", async _ =>
                {
                    var clipboard = AvaloniaUtils.GetWindow()?.Clipboard;
                    if (clipboard != null)
                    {
                        await BusyTolerantClipboard.SetTextRetryingAsync(clipboard, logId);
                    }
                }));
            }

            // Builds a command line of -command="match", an optional -subcommand="sub", then each
            // input's original path in quotes, each part followed by a space. For example, match
            // resize with one input a.png gives -command="resize" "a.png" after Trim drops the
            // trailing space.
            items.Add(new MenuItemViewModel("Copy: Valbera.exe Arguments", async _ =>
            {
                var sb = new StringBuilder();
                sb.Append($"-command=\"{_commandMatch.Match}\" ");
                if (!string.IsNullOrEmpty(_commandMatch.Subcommand))
                {
                    sb.Append($"-subcommand=\"{_commandMatch.Subcommand}\" ");
                }

                foreach (var inputFile in _editorModel.Inputs)
                {
                    sb.Append('"');
                    sb.Append(inputFile.OriginalPath);
                    sb.Append("\" ");
                }

                var clipboard = AvaloniaUtils.GetWindow()?.Clipboard;
                if (clipboard != null)
                {
                    await BusyTolerantClipboard.SetTextRetryingAsync(clipboard, sb.ToString().Trim());
                }
            }));

            flyout.ItemsSource = items.ToArray();
            flyout.Placement = PlacementMode.Bottom;

            return flyout;
        }

        private void OnDelete(Control sender)
        {
            // The index is looked up at click time, because steps may have moved since the menu
            // opened.
            _editorModel.Delete(_editorModel.GetIndex(_viewModel));
        }

        private void OnListingContextMenu(Control sender)
        {
            // Built fresh on each open, so the entries match the current step count and position.
            MenuFlyout Build()
            {
                var flyout = new MenuFlyout { Placement = PlacementMode.Bottom };

                // Output steps get an empty flyout.
                if (_viewModel.Type == RecipeStepType.Output)
                {
                    return flyout;
                }

                // Search steps can only be deleted.
                if (_viewModel.Type == RecipeStepType.Search)
                {
                    var menuItems = new List<MenuItemViewModel>();

                    menuItems.Add(new MenuItemViewModel("Delete", () =>
                    {
                        _editorModel.Delete(_editorModel.GetIndex(_viewModel));
                    }));

                    flyout.ItemsSource = menuItems.ToArray();
                    return flyout;
                }

                var menuItems2 = new List<MenuItemViewModel>();

                // Script skills can only be deleted here, even when they are the only step.
                if (_viewModel.SkillType == SkillType.Script)
                {
                    menuItems2.Add(new MenuItemViewModel("Delete", _ =>
                    {
                        _editorModel.Delete(_editorModel.GetIndex(_viewModel));
                    }));
                }
                else
                {
                    // Change and Delete appear only when more than one skill or search step
                    // exists, so the last one cannot be removed. Duplicate is always offered.
                    var skillOrSearchStepCount = _viewModel.RecipeEditor.SkillOrSearchStepCount;
                    if (skillOrSearchStepCount > 1)
                    {
                        menuItems2.Add(new MenuItemViewModel("Change", _ =>
                        {
                            _editorModel.Change(_editorModel.GetIndex(_viewModel));
                        }));

                        menuItems2.Add(new MenuItemViewModel("Delete", _ =>
                        {
                            _editorModel.Delete(_editorModel.GetIndex(_viewModel));
                        }));
                    }

                    menuItems2.Add(new MenuItemViewModel("Duplicate", _ =>
                    {
                        _editorModel.Duplicate(_editorModel.GetIndex(_viewModel));
                    }));

                    if (skillOrSearchStepCount > 1)
                    {
                        // Used only to decide which move entries appear; each action looks the
                        // index up again when clicked.
                        int index = _editorModel.GetIndex(_viewModel);

                        // For example, with three skill or search steps, index 0 gets only Move
                        // Down, index 1 gets both, and index 2 gets only Move Up.
                        if (index > 0)
                        {
                            menuItems2.Add(new MenuItemViewModel("Move Up", _ =>
                            {
                                _editorModel.MoveUp(_editorModel.GetIndex(_viewModel));
                            }));
                        }

                        if (index < skillOrSearchStepCount - 1)
                        {
                            menuItems2.Add(new MenuItemViewModel("Move Down", _ =>
                            {
                                _editorModel.MoveDown(_editorModel.GetIndex(_viewModel));
                            }));
                        }
                    }
                }

                flyout.ItemsSource = menuItems2;
                return flyout;
            }

            var flyout = Build();
            flyout.ShowAt(sender);
        }

        private async Task OnOptions(Control _)
        {
            // The blueprint's options skill id may be null, and LoadCommandAsync is then called
            // without a skill id.
            var skillId = _viewModel.Blueprint.GetOptionsSkillId();
            // Reloads through the matched path with the current command and no subcommand, so the
            // recipe parser is not involved.
            await LoadCommandAsync(_viewModel.Command, null, true, skillId);
        }

        private void OnContextMenu(Control sender)
        {
            // Unlike the listing menu, script steps get an empty menu here, and skill steps can
            // also offer Similar Skills and Reset to Defaults.
            MenuFlyout Build()
            {
                var flyout = new MenuFlyout { Placement = PlacementMode.Bottom };

                if (_viewModel.Type == RecipeStepType.Output)
                {
                    return flyout;
                }

                if (_viewModel.SkillType == SkillType.Script)
                {
                    return flyout;
                }

                if (_viewModel.Type == RecipeStepType.Search)
                {
                    var menuItems = new List<MenuItemViewModel>();

                    menuItems.Add(new MenuItemViewModel("Delete Step", () =>
                    {
                        _editorModel.Delete(_editorModel.GetIndex(_viewModel));
                    }));
                    flyout.ItemsSource = menuItems.ToArray();

                    return flyout;
                }

                var menuItems2 = new List<MenuItemViewModel>();

                // A submenu of the manifest's related commands, each titled in title case and
                // tagged with the raw command. Choosing one replaces this step with that command.
                if (_manifest != null && _manifest.Related.Any())
                {
                    var item = new MenuItemViewModel("Similar Skills", Array.Empty<MenuItemViewModel>())
                    {
                        Items = _manifest.Related.Select(e => new MenuItemViewModel(e.Command.ToTitleCase(), _ =>
                        {
                            _editorModel.Replace(_editorModel.GetIndex(_viewModel), e.Command);
                        })
                        {
                            Tag = e.Command
                        }).ToArray()
                    };
                    menuItems2.Add(item);
                }

                if (_viewModel.RecipeEditor.SkillOrSearchStepCount > 1)
                {
                    menuItems2.Add(new MenuItemViewModel("Change Step", _ =>
                    {
                        _editorModel.Change(_editorModel.GetIndex(_viewModel));
                    }));

                    menuItems2.Add(new MenuItemViewModel("Delete Step", _ =>
                    {
                        _editorModel.Delete(_editorModel.GetIndex(_viewModel));
                    }));
                }

                menuItems2.Add(new MenuItemViewModel("Duplicate Step", _ =>
                {
                    _editorModel.Duplicate(_editorModel.GetIndex(_viewModel));
                }));

                // Offered only when the skill has parameters to reset.
                if (_parameterControllers is { Length: > 0 })
                {
                    menuItems2.Add(new MenuItemViewModel("Reset to Defaults", async _ =>
                    {
                        // Resetting reloads the blueprint, which throws away the current
                        // controllers and builds new ones. It reuses the step last loaded when
                        // there is one; otherwise it builds a step from the current match's skill
                        // id.
                        if (_step != null)
                        {
                            await LoadBlueprintAsync(_viewModel.Blueprint, _step);
                        }
                        else
                        {
                            await LoadBlueprintAsync(_viewModel.Blueprint, _commandMatch.SkillId);
                        }
                    }));
                }

                flyout.ItemsSource = menuItems2;
                return flyout;
            }

            var flyout = Build();
            flyout.ShowAt(sender);
        }

        private async Task HandleClientUpdateRequired()
        {
            // Answering No leaves the editor by navigating back.
            var result = await _messageBoxService.ShowYesNo("This skill requires that you update the Valbera client. Do you want to do that now?");

            if (result == MessageBoxButton.Yes)
            {
                var latestVersion = await _updateService.GetLatestVersion();

                // An empty URL means no download is offered. The user is told they are current and
                // the editor navigates back, because the skill still cannot run.
                if (string.IsNullOrWhiteSpace(latestVersion.Url))
                {
                    await _messageBoxService.ShowInfo("You have the latest version of Valbera.");
                    await _editorModel.HostScreen.Router.NavigateBack.Execute();
                }
                else
                {
                    // Otherwise the update is downloaded and run with the platform and loading
                    // services.
                    await _updateService.DownloadAndRunUpdate(_platformService, _showLoading, null, latestVersion);
                }
            }
            else
            {
                await _editorModel.HostScreen.Router.NavigateBack.Execute();
            }
        }

        /// <summary>
        /// Loads the skill a command (and subcommand) names into this step: a command that is no
        /// match is first parsed into a recipe by the recipe parser; then the blueprint for the
        /// input file types, and the step built from it. Given parameters are the step's values.
        /// </summary>
        public async Task LoadCommandAsync(string command, string subcommand, bool isMatched, string skillId = null,
            Dictionary<string, object> parameters = null, bool hasOptions = false)
        {
            // Computed once and used for both parsing and blueprint lookup, so both see the same
            // input types.
            var fileTypeIds = GetInputFileTypeIds();
            var recipe = isMatched
                ? Recipe.FromCommand(command, subcommand, parameters, skillId)
                : await _recipeParserService.ParseAsync(command, fileTypeIds, _activationService.CurrentId ?? Guid.Empty, default);
            var blueprint = await _pluginManager.GetBlueprintAsync(recipe, fileTypeIds, _activationService.CurrentId);
            // A recipe with no steps gives a bare step built from the command and subcommand.
            var step = recipe.RecipeSequence.FirstOrDefault() ?? new RecipeStep { Command = command, Subcommand = subcommand };
            // A skill id already set by the recipe is kept; the argument only fills a null.
            step.SkillId ??= skillId;
            await LoadBlueprintAsync(blueprint, step, hasOptions);
        }

        public Task LoadBlueprintAsync(Blueprint blueprint, string skillId, bool hasOptions = false)
        {
            // Only the parameters of the blueprint recipe's first step are carried over. Because
            // SkillId is set, the overload below takes its specified-skill branch.
            var blueprintStep = blueprint.Recipe?.RecipeSequence.FirstOrDefault();
            return LoadBlueprintAsync(
                blueprint,
                new RecipeStep
                {
                    SkillId = skillId,
                    Command = blueprint.Command,
                    Subcommand = blueprint.Subcommand,
                    Parameters = blueprintStep?.Parameters
                },
                hasOptions);
        }

        public async Task LoadBlueprintAsync(Blueprint blueprint, RecipeStep step = null, bool hasOptions = false)
        {
            // The order below matters. The header fields are set, the skill and match are
            // resolved, the manifest handler is moved, the client version is checked, and the
            // skill is downloaded and prepared. Only then are labels filled and, for non-options
            // manifests, controllers, defaults, output path, preview and credits. Dispose is
            // checked again after each await.
            if (_disposed)
            {
                return;
            }

            _step = step;

            _viewModel.Blueprint = blueprint;
            // Precedence: the blueprint recipe's command, then the step's, then the blueprint's
            // own. The subcommand follows the same order.
            _viewModel.Command = blueprint.Recipe?.Command ?? _step?.Command ?? blueprint.Command;
            _viewModel.Subcommand = blueprint.Recipe?.Subcommand ?? _step?.Subcommand ?? blueprint.Subcommand;
            // True when the blueprint names an options skill or when the caller asked for it, for
            // example when reloading from an options step.
            _viewModel.HasOptions = blueprint.GetOptionsSkillId() != null || hasOptions;
            // Cleared so that the previous skill's preview is not shown during the load.
            _viewModel.PreviewViewModel = null;

            if (step?.SkillId != null)
            {
                // HACK: In-memory recipe hydration can carry an explicit
                // (possibly stale/mismatched) skill id into blueprint execution.
                // Keep the recipe step/command match aligned to the resolved
                // alternative's canonical match id when available.
                _specifiedSkillId = step.SkillId;
                _viewModel.SkillId = step.SkillId;
                // Looks for a platform alternative whose FullId equals the step's id; if none
                // matches, the match is built from the step itself.
                _commandMatch = blueprint.GetPlatformAlternatives()
                                    .Where(e => e.FullId == step.SkillId)
                                    .Select(e => e.CommandMatch)
                                    .FirstOrDefault() ?? CommandMatch.FromStep(step);
            }
            else
            {
                _specifiedSkillId = null;
                // With no specified id, the first platform alternative wins. An empty list throws
                // BlueprintException after the view model's header fields have already been
                // changed.
                var alternative = blueprint.GetPlatformAlternatives().FirstOrDefault() ?? throw new BlueprintException();
                (_viewModel.SkillId, _commandMatch) = (alternative.FullId, alternative.CommandMatch);
            }

            // Detaching before attaching keeps a single subscription even when the same manifest
            // object is loaded again.
            if (_manifest != null)
            {
                _manifest.SkillEvent -= OnSkillEvent;
            }

            _manifest = blueprint.GetManifest(_viewModel.SkillId);
            _manifest.SkillEvent += OnSkillEvent;
            // Needs the manifest, so it can only run once the manifest is resolved.
            _commandMatch = GetPresentationMatch(_commandMatch, _manifest);

            // May throw ClientUpdateRequiredException, and it does so before any skill download
            // starts.
            await CheckClientVersion(_manifest.RequireClientVersion);

            if (_disposed)
            {
                return;
            }

            // The progress and token source are handed to the loading view, so cancelling there
            // stops GetSkill or skips PrepareResources.
            var progress = new Progress<int>();
            var cts = new CancellationTokenSource();

            var loadingViewModel = _showLoading.ShowLoading("Updating Skill", progress, cts);

            // The loading view is disposed when this block ends, including on an exception.
            using (loadingViewModel)
            {
                try
                {
                    _skill = await _manifest.GetSkill(cts.Token, progress);
                    if (!cts.IsCancellationRequested)
                    {
                        await _skill.PrepareResources(cts.Token, progress);
                    }
                }
                catch (Exception)
                {
                    // After a cancellation, download failures are swallowed here and surface as
                    // TaskCanceledException below; all other failures propagate.
                    if (!cts.IsCancellationRequested)
                    {
                        throw;
                    }
                }
            }

            // Cancellation always ends the load with TaskCanceledException, even when GetSkill
            // returned normally and _skill is already set.
            if (cts.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }

            if (_disposed)
            {
                return;
            }

            string category = null;

            if (_commandMatch != null)
            {
                // The category comes from the match, then from the manifest's entry for the same
                // match text and options, then from the manifest itself.
                category = _commandMatch.Category
                    ?? _manifest.GetCommandMatch(_commandMatch.Match, _commandMatch.Options)?.Category
                    ?? _manifest.Category;
                // The manifest icon takes precedence over the category for picking the icon type;
                // any unparsable name falls back to CategoryType.None.
                _viewModel.CategoryType = Enum.TryParse<CategoryType>(_manifest.Icon ?? category, out var e) ? e : CategoryType.None;
            }

            // Runs after CategoryType is set, because UpdateConvertTo shows a target only for
            // Convert.
            UpdateConvertFrom();
            UpdateConvertTo(_step, _manifest);

            _debugAlternativeSkills = blueprint.GetPlatformAlternatives().Select(e => e.CommandMatch).ToArray();
            _debugBlueprintXml = blueprint.XmlBody;

            // The title comes from the step, then the manifest, then the match text, then the
            // step's command; Label and Title get the same title-cased value.
            _viewModel.Label = _viewModel.Title = (_step.Title ?? _manifest.Title ?? _commandMatch?.Match ?? step?.Command).ToTitleCase();
            // Three lines: skill id, plugin version and plugin path. Trim removes the newlines at
            // either end when the outer parts are empty.
            _viewModel.TitleTooltip = $"{_viewModel.SkillId}{Environment.NewLine}{_manifest.PluginVersion}{Environment.NewLine}{_manifest.PluginPath}".Trim();
            _viewModel.Url = _manifest.Url;

            _viewModel.Verb = _manifest.Verb;

            _viewModel.Description = _step.Description ?? _manifest.Description;
            // A manifest whose category is "Show", in any letter case, is treated as a script
            // whatever the skill reports.
            _viewModel.SkillType = _manifest.Category.EqualsIgnoreCase("Show") ? SkillType.Script : _skill.GetSkillType();

            _editorModel.ExpandOutputOptions = _manifest.ShowAdvancedOutput;

            // Replaced with an empty list on every load; only options manifests fill it.
            _viewModel.Options = new ObservableCollection<SkillOptionViewModel>();

            var fileTypeIds = GetInputFileTypeIds();
            // Records interest in the match text for these input types and category. Matches
            // starting with '@' are skipped inside SaveCommandInterest.
            SaveCommandInterest(_commandMatch, fileTypeIds, category);

            // Options manifests show selectable options instead of parameters, so no controllers,
            // preview or credit controller are built for them.
            if (_manifest is OptionsSkillManifest optionsSkill)
            {
                _viewModel.Type = RecipeStepType.Options;
                UpdateOptions(optionsSkill);
            }
            else
            {
                _viewModel.Type = RecipeStepType.Skill;
                _viewModel.IsCloudSkill = _manifest.GetIsCloudSkill();
                _viewModel.IsAi = _manifest.GetIsAi();
                _viewModel.IsLlmGenerated = _manifest.IsLlmGenerated;
                _viewModel.HasPreview = _skill.HasPreview() && !_manifest.DisablePreview;
                var parameterControllerFactory = new ParameterControllerFactory();
                var manifestParameters = _manifest.GetParameters();
                // One controller per manifest parameter. A null parameter list gives an empty
                // array, so the ForEach and Any calls below work.
                _parameterControllers = manifestParameters
                    ?.Select(p => parameterControllerFactory.Create(p)).ToArray() ?? Array.Empty<IParameterController>();
                _parameterControllers.ReplaceDefaultValueConstants(_activationService);
                // The reset model starts from the step's values for the manifest's parameters, or
                // empty without a step. The match's options and then the manifest's
                // ParameterDefaults are applied over it.
                var resetModel = step?.GetParameterModel(manifestParameters) ?? GetParameterDefaultValueModel();
                if (_commandMatch is { HasOptions: true })
                {
                    resetModel.Apply(_commandMatch.Options, true);
                }
                resetModel.Apply(_manifest.ParameterDefaults, true);
                // Only the first step gives PrepareDefaults the real inputs; later steps pass
                // null, since their inputs come from earlier steps.
                var inputs = GetIndex() == 0 ? _inputController.InputSource.Items.ToFileInputs() : null;
                // Reset runs twice, once before PrepareDefaults and again after it, so that
                // anything PrepareDefaults put into resetModel reaches the controllers.
                _parameterControllers.ForEach(e => e.Reset(resetModel, fileTypeIds, GetInputFileCount(), GetShowIfEvaluator(resetModel)));
                await _skill.PrepareDefaults(resetModel, inputs);
                if (_disposed)
                {
                    return;
                }
                _parameterControllers.ForEach(e => e.Reset(resetModel, fileTypeIds, GetInputFileCount(), GetShowIfEvaluator(resetModel)));

                // An OutputDirectory value moves to the editor; when it is null, the editor keeps
                // its current directory.
                var outputDirectory = resetModel.Value<string>("OutputDirectory");
                if (outputDirectory != null)
                {
                    _editorModel.OutputDirectory = outputDirectory;
                }

                UpdateOutputPathTemplate();
                {
                    // A PathTemplate parameter overrides the template set just above with its
                    // default, and its ValueChanged handler keeps the editor's template in step
                    // with later edits.
                    var pathParameter = _parameterControllers.FirstOrDefault(e => e.Parameter.Id == "PathTemplate");
                    if (pathParameter != null)
                    {
                        _editorModel.OutputPathTemplate = pathParameter.Parameter.DefaultValue;
#pragma warning disable CS0618
                        pathParameter.ValueChanged += (_, args) =>
#pragma warning restore CS0618
                        {
                            _editorModel.OutputPathTemplate = args.Value as string;
                        };
                    }
                }

                var models = _parameterControllers.Select(e => e.Model);
                // Edit batches the clear and the add into one change set, so the view sees a
                // single replacement.
                _viewModel.ParameterSource.Edit(x =>
                {
                    x.Clear();
                    x.AddRange(models);
                });

                // The first input becomes the preview file only when none is selected yet.
                _editorModel.SelectedPreviewFile ??= _inputController.InputSource.Items.FirstOrDefault();
                // With a null model, Update only recomputes visibility, help and notices; it reads
                // no values back into the controllers.
                Update(null);

                // Attached after the resets and the first Update, so events raised during them do
                // not reach OnParameterValueChanged.
                _parameterControllers.ForEach(e => e.ValueChanged += OnParameterValueChanged);

                if (_viewModel.HasPreview)
                {
                    var factory = new PreviewControllerFactory();
                    _previewController = factory.Create(_skill, _manifest, _editorModel, _viewModel, _recipeExecutorFactory);
                    _viewModel.PreviewViewModel = _previewController.Model;
                    UpdatePreview();
                }

                // The credit controller receives this controller as well; UpdateCredits then
                // computes the first figures.
                _creditController = new RecipeStepCreditController(
                    _viewModel.SkillId,
                    _viewModel.Command,
                    _viewModel.Subcommand,
                    _skill,
                    _manifest,
                    blueprint,
                    _viewModel,
                    this);
                UpdateCredits();
            }
        }

        /// <summary>
        /// The match to show in the UI and to checkpoint into the saved
        /// recipe step. For the resolver-derived case, this is the manifest-
        /// owned presentation match for the resolved skill, unless options were
        /// explicitly preserved from the query/session.
        /// Legacy/direct callers still pass null and get the manifest default.
        /// </summary>
        public static CommandMatch GetPresentationMatch(CommandMatch commandMatch, [NotNull] AbstractSkillManifest manifest)
        {
            // Without a match, the manifest's default presentation match is used.
            if (commandMatch == null)
            {
                return manifest.GetPresentationMatch(null);
            }

            // A match already marked as presentation is kept. Otherwise the manifest's
            // presentation match for the same options is used, or the match itself when the
            // manifest has none.
            var result = commandMatch.IsPresentation
                ? commandMatch
                : manifest.GetPresentationMatch(commandMatch.Options) ?? commandMatch;

            // Options given by the caller win. If the match has options {Extension: png} and the
            // chosen result has {Extension: jpg}, the caller's match is returned unchanged.
            if (commandMatch.HasOptions &&
                !DictionaryUtils.Equals<string, object>((Dictionary<string, object>)commandMatch.Options, (Dictionary<string, object>)result.Options))
            {
                return commandMatch;
            }

            return result;
        }

        private void SaveCommandInterest([NotNull] CommandMatch commandMatch, string[] fileTypeIds, string category)
        {
            // Matches starting with '@' are never recorded.
            if (commandMatch.Match.StartsWith('@'))
            {
                return;
            }

            // The write is queued on the shared storage writer, not run inline; the lambda
            // captures the arguments.
            StorageWriter.Default.Enqueue(db =>
            {
                db.CommandInterests.Add(fileTypeIds, commandMatch.Match, category);
            });
        }

        private void UpdateOptions(OptionsSkillManifest manifest)
        {
            // Each option gets its own command bound to its Parameters, so choosing it passes them
            // to OnInternalUriCommand. A null option list gives an empty collection.
            var items = manifest.Options?.Select(e => new SkillOptionViewModel
            {
                Title = e.Title,
                Uri = e.Uri,
                Tags = e.Tags,
                Markdown = e.Markdown,
                Parameters = e.Parameters,
                InternalUriCommand = ReactiveCommand.CreateFromTask<string>((x) => OnInternalUriCommand(x, e.Parameters))
            }).ToList() ?? new List<SkillOptionViewModel>();

            _viewModel.Options = new ObservableCollection<SkillOptionViewModel>(items);

            var helpTexts = new List<string>();
            if (!string.IsNullOrEmpty(_viewModel.Description))
            {
                helpTexts.Add(_viewModel.Description);
            }
            if (!string.IsNullOrEmpty(_step.Help))
            {
                helpTexts.Add(_step.Help);
            }
            else
            {
                // No show-if evaluator is built here, so only help entries without a condition are
                // included; Update includes the conditional ones.
                foreach (var generalHelp in _manifest.Help)
                {
                    if (string.IsNullOrEmpty(generalHelp.ShowIfExpr))
                    {
                        helpTexts.Add(generalHelp.Text);
                    }
                }
            }

            // When HideHelp is set, the help text from an earlier load is left as it was.
            if (!_step.HideHelp)
            {
                _viewModel.HelpMarkdown = helpTexts.Any() ? string.Join(Environment.NewLine + Environment.NewLine, helpTexts.ToArray()) : null;
            }
        }

        private void OnParameterValueChanged(object sender, ValueChangedEventArgs args)
        {
            // Only the changed controller's error is cleared; the others keep theirs until the
            // next validation.
            if (sender is IParameterController controller)
            {
                controller.Model.ValidationError = null;
            }

            // The changed model is read back into all controllers. The preview is then forced to
            // refresh, but its preview parameters are not updated.
            Update(args.Model);
            UpdatePreview(true, false);
            UpdateCredits(args.ParameterId);
        }

        public void UpdateCredits(string parameterId = null)
        {
            var updateCredits = true;
            // Without a parameter id the credits are always recomputed. With one, they are
            // recomputed only when that parameter is a multiplier; an unknown id counts as no.
            if (parameterId != null)
            {
                var extraSourceParameter = _parameterControllers.FirstOrDefault(e => e.Parameter.Id == parameterId);
                updateCredits = extraSourceParameter?.Parameter.IsMultiplier == true;
            }

            if (updateCredits)
            {
                _creditController?.Update(GetFileInputCollection(), GetParameterModel(), default);
            }

            // A Cardinality change alters the input collections of every later skill step, so
            // their credits are recomputed too.
            if (parameterId == "Cardinality")
            {
                var nextSteps = _editorModel.GetNextSkillSteps(_viewModel);
                foreach (var step in nextSteps)
                {
                    step.UpdateCredits();
                }
            }
        }

        public IFileInputCollection GetFileInputCollection()
        {
            // Recursive: the first skill step uses the actual inputs, and each later one applies
            // the previous step's cardinality and output types to that step's collection.
            var prev = GetPreviousSkillStep();
            if (prev == null)
            {
                return new FileInputCollection(_inputController.InputSource.Items.ToFileInputs());
            }

            var cardinality = prev.GetCardinality();
            var produces = prev.GetProduces();

            return prev.GetFileInputCollection().NextCollection(cardinality, produces);
        }

        public string[] GetProduces()
        {
            var prev = GetPreviousSkillStep();
            // Input types come from the previous skill step's output, or from the editor for the
            // first step.
            var fileTypeIds = prev == null ? GetInputFileTypeIds() : prev.GetProduces();

            if (_manifest == null)
            {
                // "*" is returned while no manifest is loaded.
                return new[] { "*" };
            }

            var parameters = GetParameterModel();
            return _manifest.GetProduces(fileTypeIds, parameters);
        }

        private string[] GetInputFileTypeIds()
        {
            return _editorModel.GetInputFileTypeIds(_viewModel);
        }

        private void UpdateConvertFrom()
        {
            var items = GetInputFileTypeIds().ToArray();
            // Up to three types are shown as sorted, dotted extensions; more than three collapse
            // into one empty entry. For example, types with the extensions png and jpg give ".jpg"
            // and ".png".
            _viewModel.ConvertFrom = items.Count() <= 3
                ? new ObservableCollection<string>(items.Select(e => "." + FileTypes.GetExtension(e)).OrderBy(f => f))
                : new ObservableCollection<string>() { "" };
            // The tooltip names the type only when there is exactly one.
            _viewModel.ConvertFromToolTip = items.Count() == 1 ? FileTypes.GetName(items[0]) : null;
        }

        private void UpdateConvertTo(RecipeStep step, AbstractSkillManifest manifest)
        {
            // Reset to a single empty entry, which is what non-Convert steps show.
            _viewModel.ConvertTo = new ObservableCollection<string> { "" };

            if (_viewModel.CategoryType != CategoryType.Convert)
            {
                return;
            }

            // The target comes from the step's ToFileType, then the match's ToFileType, then the
            // match option "Extension", then the manifest default "Extension".
            var to = step?.ToFileType ?? _commandMatch.ToFileType;

            if (to == null && _commandMatch.Options?.TryGetValue("Extension", out var extension) == true)
            {
                to = (string)extension;
            }

            if (to == null && manifest.ParameterDefaults?.TryGetValue("Extension", out var defaultExtension) == true)
            {
                to = (string)defaultExtension;
            }

            if (!string.IsNullOrEmpty(to))
            {
                _viewModel.ConvertTo = new ObservableCollection<string>() { "." + FileTypes.GetExtension(to) };
                _viewModel.ConvertToToolTip = FileTypes.GetName(to);
            }
        }

        public RecipeStep GetRecipeStep()
        {
            // Hidden parameters are left out and manifest defaults are not merged in. SkillId is
            // the specified id only, so a skill chosen automatically is not pinned in the saved
            // recipe.
            return new RecipeStep
            {
                Command = _commandMatch.Match,
                Subcommand = _commandMatch.Subcommand,
                SkillId = _specifiedSkillId,
                Category = _manifest.Category,
                Parameters = GetParameterModel(true).Dictionary
            };
        }

        private int GetInputFileCount()
        {
            // Only the first step reports the real count. Later steps only tell one input apart
            // from many, with 2 meaning many.
            if (IsFirst())
            {
                return _inputController.InputSource.Count;
            }

            var prevCardinality = GetPreviousStep()?.GetCardinality();
            // For example, with five inputs a previous any-to-one step gives 1, while a previous
            // any-to-many step gives 2. With no previous step the result is 1.
            return prevCardinality == null || (!prevCardinality.IsAnyToMany && (_inputController.InputSource.Count <= 1 || prevCardinality.IsAnyToOne))
                ? 1
                : 2;
        }

        public Cardinality GetCardinality()
        {
            if (_manifest != null)
            {
                // Recursive through the earlier skill steps: each later step joins its own
                // cardinality with the cumulative one before it.
                var cardinality = _manifest.GetCardinality(GetParameterModel());
                if (GetIndex() != 0)
                {
                    var prevCardinality = GetPreviousSkillStep()?.GetCardinality();
                    if (prevCardinality == null)
                    {
                        return cardinality;
                    }

                    return Cardinality.Join(prevCardinality, cardinality);
                }

                return cardinality;
            }

            // Cardinality.Default is returned before any manifest is loaded.
            return Cardinality.Default;
        }

        private ParameterModel GetParameterDefaultValueModel()
        {
            // A new, empty model on every call, so callers can change it freely.
            var values = new Dictionary<string, object>();
            return new ParameterModel(values);
        }

        private ParameterModel GetParameterModel(bool excludeHidden = false)
        {
            var model = GetParameterDefaultValueModel();

            var parameters = _parameterControllers;
            if (excludeHidden)
            {
                parameters = parameters
                    .Where(e => e.Model.IsVisible)
                    .ToArray();
            }

            // Layered in order: visible or all controller values are written first, then the
            // manifest's ParameterDefaults (skipped when excludeHidden is true), then the step's
            // stored Parameters, each applied with false. The reset model in LoadBlueprintAsync
            // passes true instead.
            parameters?.ForEach(e => e.Parameter.WriteValues(model));
            if (!excludeHidden)
            {
                model.Apply(_manifest.ParameterDefaults, false);
            }

            if (_step?.Parameters != null)
            {
                model.Apply(_step.Parameters, false);
            }

            return model;
        }

        public int GetIndex()
        {
            return _editorModel.GetIndex(_viewModel);
        }

        private bool IsLast()
        {
            // True when exactly one step follows this one; for example, with four steps, index 2
            // is last.
            return _editorModel.StepSource.Count == GetIndex() + 2;
        }

        private bool IsFirst()
        {
            return GetIndex() == 0;
        }

        private RecipeStepViewModel GetPreviousStep()
        {
            return _editorModel.GetPreviousStep(_viewModel);
        }

        private RecipeStepViewModel GetPreviousSkillStep()
        {
            return _editorModel.GetPreviousSkillStep(_viewModel);
        }

        private async Task OnInternalUriCommand(string _uri, Dictionary<string, object> parameters = default)
        {
            // HTTP links open in the browser; URI kinds other than HTTP and command links are
            // ignored.
            var uri = InternalUri.Parse(_uri);

            if (uri is HttpUri httpUri)
            {
                _platformService.OpenWebpage(httpUri.AbsoluteUri);
                return;
            }

            if (uri is CommandUri commandUri)
            {
                // The alternative is looked up in the current blueprint by the URI's command,
                // subcommand and skill id, for the current input types.
                var alternative = _viewModel.Blueprint.FindAlternative(
                    _inputController.InputFileTypeIds,
                    commandUri.Command,
                    commandUri.Subcommand,
                    commandUri.SkillId);

                if (alternative?.CommandMatch is { IsRecipe: true })
                {
                    // A recipe can only open from a simple recipe. It then replaces the current
                    // editor on the router stack (pop then push), and that navigation is not
                    // awaited.
                    if (!_editorModel.IsSimpleRecipe())
                    {
                        await _messageBoxService.ShowWarning("We can't insert recipes into recipes.");
                        return;
                    }

                    var factory = new RecipeEditorViewModelFactory(_editorModel.HostScreen);
                    var recipeViewModel = await factory.FromCommandUri(commandUri, _inputController.InputFileTypeIds);
                    if (recipeViewModel != null)
                    {
                        _editorModel.HostScreen.Router.
                            Edit().
                            Pop().
                            Push(recipeViewModel).
                            Execute();
                    }
                    return;
                }

                // A resolved skill id reloads the current blueprint. Otherwise a full command load
                // runs with the option's parameters. Both keep HasOptions when this step shows
                // options.
                if (alternative?.CommandMatch?.SkillId != null)
                {
                    await LoadBlueprintAsync(_viewModel.Blueprint, alternative.CommandMatch.SkillId, _manifest is OptionsSkillManifest);
                    return;
                }

                await LoadCommandAsync(commandUri.Command, commandUri.Subcommand, true, commandUri.SkillId, parameters, _manifest is OptionsSkillManifest);
                return;
            }
        }

        private void OnSkillEvent(string eventName, string data)
        {
            // The event name and its data string are forwarded under the Skill category.
            _telemetryService.TrackEvent(eventName, TelemetryCategory.Skill, new Dictionary<string, string>
            {
                ["data"] = data
            });
        }

        private async Task CheckClientVersion(string manifestRequireClientVersion)
        {
            if (!string.IsNullOrEmpty(manifestRequireClientVersion))
            {
                // The Version constructor throws on a malformed version string. If the manifest
                // needs 2.1 and the client is 2.0, the exception is thrown only when the latest
                // release is at least 2.1; with a latest of 2.0 the load goes on.
                if (new Version(manifestRequireClientVersion) > CoreUtils.GetApplicationVersion())
                {
                    var latestVersion = await _updateService.GetLatestVersion();
                    if (latestVersion.Version >= new Version(manifestRequireClientVersion))
                    {
                        throw new ClientUpdateRequiredException();
                    }
                }
            }
        }

        public void UpdateOutputPathTemplate()
        {
            // Only the last step sets the template from its manifest, possibly to null. Any step
            // then fills a null template with the built-in default.
            if (IsLast())
            {
                // Last item
                _editorModel.OutputPathTemplate = _manifest?.DefaultPathTemplate;
            }

            _editorModel.OutputPathTemplate ??= Core.Properties.Resources.DefaultPathTemplate;
        }

        private Func<string, bool> GetShowIfEvaluator(ParameterModel resetModel)
        {
            ParameterModel getModel()
            {
                // A fresh parameter model with the given model applied over it, so show-if
                // expressions see pending values.
                var model = GetParameterModel();
                if (resetModel != null)
                {
                    model.Apply(resetModel, true);
                }

                return model;
            }

            // Built on first use only, from a snapshot taken then. Lazy caches a failure from its
            // factory, so after one failed build every expression for this evaluator gives false.
            var lazyEvaluator = new Lazy<ExpressionEvaluator>(() =>
            {
                return new ExpressionEvaluator(getModel(), GetInputFileTypeIds(), GetInputFileCount());
            });

            bool showIfEvaluator(string expr)
            {
                // Any error while evaluating hides the element, because the result is false.
                try
                {
                    return lazyEvaluator.Value.Eval<bool>(expr);
                }
                catch
                {
                }

                return false;
            }

            return showIfEvaluator;
        }

        private void Update(ParameterModel updateModel)
        {
            // Nothing is updated without a manifest or while there are no inputs.
            if (_manifest == null || _inputController.InputCount == 0)
            {
                return;
            }

            // Output types are joined with ';', for example "png;jpg".
            _viewModel.Produces = string.Join(";", GetProduces());

            var showIfEvaluator = GetShowIfEvaluator(updateModel);

            if (_parameterControllers != null)
            {
                var descriptor = _parameterControllers.FirstOrDefault(e => e.Parameter.Descriptor);
                if (descriptor != null)
                {
                    _viewModel.DescriptorValue = descriptor.Parameter.GetDescriptor();
                }

                foreach (var controller in _parameterControllers)
                {
                    // Each controller is handled on its own, so one failing expression or read
                    // does not stop the others from updating.
                    try
                    {
                        if (updateModel != null)
                        {
#pragma warning disable CS0618
                            controller.ReadValues(updateModel, showIfEvaluator);
#pragma warning restore CS0618
                        }

                        if (!string.IsNullOrEmpty(controller.Parameter.ShowIfExpression))
                        {
                            controller.Model.IsVisible = showIfEvaluator(controller.Parameter.ShowIfExpression);
                        }
                    }
                    catch
                    {
                        // DX: Ignore failures
                    }
                }
            }
            _viewModel.UpdateParameters();

            var items = new List<string>();
            if (!string.IsNullOrEmpty(_viewModel.Description))
            {
                items.Add(_viewModel.Description);
            }
            if (!string.IsNullOrEmpty(_step.Help))
            {
                items.Add(_step.Help);
            }
            else
            {
                foreach (var generalHelp in _manifest.Help)
                {
                    // Here entries with a show-if expression are evaluated, unlike in
                    // UpdateOptions.
                    var showIf = !string.IsNullOrEmpty(generalHelp.ShowIfExpr);
                    if (showIf)
                    {
                        if (showIfEvaluator.Invoke(generalHelp.ShowIfExpr))
                        {
                            items.Add(generalHelp.Text);
                        }
                    }
                    else
                    {
                        items.Add(generalHelp.Text);
                    }
                }
            }

            if (!_step.HideHelp)
            {
                _viewModel.HelpMarkdown = items.Any() ? string.Join(Environment.NewLine + Environment.NewLine, items.ToArray()) : null;
            }

            // When HideNotice is set, the earlier notice text is left as it was.
            if (!_step.HideNotice)
            {
                var noticeTexts = new List<string>();
                foreach (var notice in _manifest.Notices)
                {
                    var showIf = !string.IsNullOrEmpty(notice.ShowIfExpr);
                    if (showIf)
                    {
                        if (showIfEvaluator.Invoke(notice.ShowIfExpr))
                        {
                            noticeTexts.Add(notice.Text);
                        }
                    }
                    else
                    {
                        noticeTexts.Add(notice.Text);
                    }
                }

                _viewModel.NoticeMarkdown = noticeTexts.Any() ? string.Join(Environment.NewLine + Environment.NewLine, noticeTexts.ToArray()) : null;
            }
        }

        public ValidationError[] ValidateParameters()
        {
            // Only skill steps with controllers are validated, and hidden parameters are skipped.
            if (_viewModel.Type != RecipeStepType.Skill || _parameterControllers == null)
            {
                return Array.Empty<ValidationError>();
            }

            var validationErrors = _parameterControllers
                .Where(e => e.Model.IsVisible)
#pragma warning disable CS0618
                .SelectMany(e => e.Parameter.Validate())
#pragma warning restore CS0618
                .ToArray();

            foreach (var validationError in validationErrors)
            {
                // Each error is stamped with this step's index so that the editor can point to the
                // step.
                validationError.StepIndex = _viewModel.StepIndex;
            }

            return validationErrors;
        }

        public async Task<string[]> ValidateSkill()
        {
            // Clear all backwards validation errors
            foreach (var parameterController in _parameterControllers ?? Array.Empty<IParameterController>())
            {
                parameterController.Model.ValidationError = null;
            }

            // Runs only when the input collection is a concrete FileInputCollection, because its
            // Inputs are passed to the skill.
            if (_viewModel.Type != RecipeStepType.Skill || _skill == null || _parameterControllers == null || GetFileInputCollection() is not FileInputCollection fileInputCollection)
            {
                return Array.Empty<string>();
            }

            IEnumerable<ParameterValidationError> ret;

            try
            {
                ret = await _skill.Validate(GetParameterModel(), fileInputCollection.Inputs);
            }
            catch (Exception e)
            {
                // A failing validator is logged and treated as reporting no errors.
                LogHost.Default.Warn(e, "Skill validation failed");
                return Array.Empty<string>();
            }

            if (ret == null)
            {
                return Array.Empty<string>();
            }

            // Map validation errors to controllers
            foreach (var error in ret)
            {
                // Errors are matched to controllers by parameter id. Unmatched errors show on no
                // control but are still returned as text.
                var matchedController = _parameterControllers.FirstOrDefault(e => e.Parameter.Id == error.ParameterName);
                if (matchedController != null)
                {
                    matchedController.Model.ValidationError = error.ErrorText;
                }
            }

            return ret.Select(e => e.ErrorText).ToArray();
        }

        private bool ShouldUpdatePreview()
        {
            bool HasPreviewParameter() => _parameterControllers.Any(e => e is IPreviewParameterController);

            // -1 means nothing is selected in the editor, and then no preview is shown.
            if (_editorModel.SelectedIndex == -1)
            {
                return false;
            }

            if (_previewController == null || _viewModel.PreviewViewModel == null)
            {
                return false;
            }

            if (!_viewModel.HasPreview && !HasPreviewParameter())
            {
                return false;
            }

            return true;
        }

        private Size GetPreviewSize()
        {
            // A sole full-size preview parameter sets the size; otherwise the view model's size is
            // used when the step has a preview, and null when it does not.
            if (_parameterControllers.Count() == 1 && _parameterControllers.First() is IFullSizePreviewParameterController parameterController)
            {
                return parameterController.GetPreviewSize();
            }

            if (_viewModel.HasPreview)
            {
                return new Size(_viewModel.PreviewSize.Width, _viewModel.PreviewSize.Height);
            }

            return null;
        }

        public void UpdatePreview(bool forceUpdate = false, bool updatePreviewParameter = true)
        {
            if (!ShouldUpdatePreview())
            {
                return;
            }

            // When WhenLoaded returns false, this call stops; the lambda it gets repeats the call
            // with the same arguments.
            if (!_viewModel.WhenLoaded(() => UpdatePreview(forceUpdate, updatePreviewParameter), nameof(UpdatePreview)))
            {
                return;
            }

            try
            {
                // GetPreviewSize is passed as a method group, so the size is read when the
                // controller needs it. The callback refreshes the preview parameters afterwards
                // unless the caller turned that off.
                _previewController.RequestPreviewUpdate(
                    this,
                    GetSelectedFileInput(),
                    GetParameterModel(),
                    GetPreviewSize,
                    forceUpdate,
                    async (source) =>
                    {
                        if (updatePreviewParameter)
                        {
                            await UpdatePreviewParametersAsync();
                        }
                    }, default);
            }
            catch (TaskCanceledException)
            {
                // Ignore
            }
            catch (Exception e)
            {
                // Only synchronous failures of the request are caught here; they are reported with
                // the tag kind=preview.
                ErrorReporter.Report(e)
                    .Tag("kind", "preview")
                    .Submit();
            }
        }

        public async Task<object> GetPreviewSourceAsync(Func<Size> previewSize)
        {
            if (!ShouldUpdatePreview())
            {
                return null;
            }

            try
            {
                // A caller's size function is used when one is given. Cancellation and other
                // failures give null, and the other failures are reported as well.
                var (source, _) = await _previewController.GetPreviewSourceAsync(
                    this,
                    GetSelectedFileInput(),
                    GetParameterModel(),
                    previewSize ?? GetPreviewSize,
                    false,
                    true,
                    CancellationToken.None);
                return source;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (Exception e)
            {
                ErrorReporter.Report(e)
                    .Tag("kind", "preview")
                    .Submit();
                return null;
            }
        }

        public async Task UpdatePreviewParametersAsync()
        {
            if (!ShouldUpdatePreview())
            {
                return;
            }

            // Only controllers that take a preview source are updated.
            var controllers = _parameterControllers.Where(e => e is IPreviewParameterController).Cast<IPreviewParameterController>().ToArray();
            if (controllers.Any())
            {
                // A sole full-size preview parameter whose model is not loaded yet has the update
                // deferred by WhenLoaded, which calls this method again.
                if (_parameterControllers.Count() == 1 && _parameterControllers.First() is IFullSizePreviewParameterController { } controller &&
                    controller is IParameterController parameterController &&
                    parameterController.Model is ILoadable loadable &&
                    !loadable.WhenLoaded(async () => await UpdatePreviewParametersAsync()))
                {
                    return;
                }

                // Fetched with mutate false, and handed to each preview parameter only when a
                // source came back.
                var (source, _) = await _previewController.GetPreviewSourceAsync(this, GetSelectedFileInput(), GetParameterModel(), GetPreviewSize, force: false, mutate: false, default);

                if (source != null)
                {
                    foreach (var previewParameter in controllers)
                    {
                        previewParameter.SetPreviewSource(source);
                    }
                }
            }
        }

        public async Task<object> GetPreviousPreviewSourceAsync(Func<Size> previewSize)
        {
            var isFirstStep = GetIndex() == 0;
            // Delegates to the previous skill step only when both skills produce the same preview
            // type. Two skills without SkillWithPreview both give null and therefore count as
            // equal.
            if (!isFirstStep && _viewModel.Type == RecipeStepType.Skill && GetPreviousSkillStep()?.Controller is { } controller &&
                GetPreviewSourceType(controller._skill.GetType()) == GetPreviewSourceType(_skill.GetType()))
            {
                return await controller.GetPreviewSourceAsync(previewSize);
            }

            return null;
        }

        internal static Type GetPreviewSourceType(Type toCheck)
        {
            // Walks up the base types. A skill deriving from SkillWithPreview<Bitmap> gives
            // Bitmap; null is returned if none is found.
            while (toCheck != null && toCheck != typeof(object))
            {
                var definition = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
                if (typeof(SkillWithPreview<>) == definition)
                {
                    return toCheck.GenericTypeArguments.FirstOrDefault();
                }

                toCheck = toCheck.BaseType;
            }

            return null;
        }

        private FileInput GetSelectedFileInput()
        {
            // Falls back to the first input; returns null when there are no inputs.
            var previewInput = _editorModel.SelectedPreviewFile ?? _inputController.InputSource.Items.FirstOrDefault();
            if (previewInput != null)
            {
                return new FileInput(previewInput.FullPath, previewInput.FileTypeId, previewInput.RelativeDirectory, previewInput.Tag);
            }

            return null;
        }

        public void OnSelectedPreviewFileChanged(IInputViewModel selectedFile)
        {
            // The argument is not read; the editor's current selection decides whether to refresh.
            if (_editorModel.SelectedPreviewFile != null)
            {
                UpdatePreview();
            }
        }

        /// <summary>
        /// Read only by CreateSearchViewModel, so it must be set before that call to take effect.
        /// </summary>
        private string _searchHeader;

        public void SetSearchHeader(string header)
        {
            _searchHeader = header;
        }

        public SearchViewModel CreateSearchViewModel()
        {
            return new SearchViewModel(_editorModel.HostScreen, _inputFileTypeIdsObservable, _inputCountObservable, "What do you want to do next?")
            {
                ShowInputFiles = false,
                Header = _searchHeader
            };
        }

        public IDisposable BindSearchViewModel()
        {
            // Switch listens to search commands only while the step type is Search and drops that
            // subscription when the type changes.
            var modelObservable = _viewModel.WhenAnyValue(x => x.Type)
                .Select(type => type == RecipeStepType.Search
                    ? _viewModel.SearchViewModel.CommandSubject.AsObservable()
                    : Observable.Never<SearchController.CommandSearchRequest>())
                .Switch();

            // The async lambda is not awaited by Subscribe. Unmatched requests go through the
            // recipe parser in LoadCommandAsync.
            return modelObservable.Subscribe(async request =>
            {
                await LoadCommandAsync(request.Command, request.Subcommand, request.IsMatched);
            });
        }

        public IDisposable BindConvertFrom()
        {
            // Relabels the source types on every input change; the caller disposes the returned
            // subscription.
            return _inputFileTypeIdsObservable.Subscribe(_ => { UpdateConvertFrom(); });
        }

        public void AbortPreview()
        {
            // Nothing is done before a preview controller exists.
            if (_previewController != null)
            {
                _previewController.Abort();
            }
        }
    }
}
