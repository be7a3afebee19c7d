/*
 * Drives the recipe editor screen: it wires the view model's commands, edits the ordered step
 * list, checks the steps before saving or running, and builds the Recipe that is saved or handed
 * to a jobs screen. Every step edit goes through the view model's StepSource, a list that ends in
 * an Output step. Append inserts before that step, delete refuses to remove it, and most edits
 * first stop the selected step's preview and then point SelectedIndex at the touched step.
 * InitAsync fills the list from a blueprint and a recipe. The output folder and the credit summary
 * are recomputed from the input files and the skill steps.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using DynamicData;
using Splat;
using Serilog;
using Valbera.Integration;
using Valbera.Services;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Utils;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Menu;
using Valbera.ViewModels.Main.InputFiles;
using Valbera.ViewModels.Main.Jobs;
using Valbera.ViewModels.Main.RecipeEditor.Steps;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Plugins;
using Valbera.Core.Properties;
using Valbera.Core.Recipes;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Plugins.Manifests.Commands;
using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Core.Storage;
using Valbera.Core.Telemetry;
using DynamicData;
using Valbera.Core.Meta;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Services.Platform;
using ReactiveUI;

namespace Valbera.ViewModels.Main.RecipeEditor;

public class RecipeEditorController
{
    /// <summary>
    /// Set only by the one-argument constructor, and read by nearly every method here, so it must
    /// be set before CreateCommands or any edit runs.
    /// </summary>
    private readonly RecipeEditorViewModel _editorModel;

    /// <summary>
    /// Each service field below is resolved from Splat's Locator in the parameterless constructor.
    /// </summary>
    [Locate] private readonly InputController _inputController;
    [Locate] private readonly ProgramArgs _args;
    [Locate] private readonly IPlatformService _platformService;
    [Locate] private readonly IMessageBoxService _messageBoxService;
    [Locate] private readonly RecipeManager _recipeManager;
    [Locate] private readonly IShowLoading _showLoading;
    [Locate] private readonly ITelemetryService _telemetryService;
    [Locate] private readonly IActivationService _activationService;
    [Locate] private readonly ICreditService _creditService;
    
    /// <summary>
    /// Chains to the parameterless constructor first, so the services are resolved before the view
    /// model is stored.
    /// </summary>
    public RecipeEditorController(RecipeEditorViewModel editorModel) : this()
    {
        _editorModel = editorModel;
    }

    public RecipeEditorController()
    {
        // In the Avalonia designer, resolution is skipped and every service field stays null.
        if (Design.IsDesignMode) return;

        _inputController = Locator.Current.GetService<InputController>();
        _args = Locator.Current.GetService<ProgramArgs>();
        _platformService = Locator.Current.GetService<IPlatformService>();
        _messageBoxService = Locator.Current.GetService<IMessageBoxService>();
        _recipeManager = Locator.Current.GetService<RecipeManager>();
        _showLoading = Locator.Current.GetService<IShowLoading>();
        _telemetryService = Locator.Current.GetService<ITelemetryService>();
        _activationService = Locator.Current.GetService<IActivationService>();
        _creditService = Locator.Current.GetService<ICreditService>();
    }
    
    /// <summary>
    /// File selection, input removal and file drop come from the input controller; the other
    /// commands route to handlers in this class.
    /// </summary>
    public void CreateCommands()
    {
        _editorModel.SelectFilesMenuCommand = ReactiveCommand.Create<Control>(_inputController.OnSelectFilesMenu);
        _editorModel.SelectOutputDirectoryCommand = ReactiveCommand.CreateFromTask(OnSelectOutputDirectory); 
        _editorModel.RemoveInputCommand = _inputController.CreateRemoveInputCommand;
        _editorModel.RemoveAllInputCommand = _inputController.CreateRemoveAllInputCommand; 
        _editorModel.ShowFilesCommand = ReactiveCommand.Create(OnShowFiles);
        
        var router = _editorModel.HostScreen.Router;
        var tracker = _editorModel.ScreenTracker;
        // Records leaving with the reason "back" before navigating. It borrows the router's
        // NavigateBack CanExecute, so it is disabled whenever the router itself cannot go back.
        _editorModel.BackCommand = ReactiveCommand.CreateFromObservable(() =>
        {
            tracker.Leaving("back");
            return router.NavigateBack.Execute();
        }, router.NavigateBack.CanExecute);
        
        _editorModel.RunCommand = ReactiveCommand.CreateFromTask(OnRun);
        _editorModel.AppendCommand = ReactiveCommand.Create(OnAppend);
        _editorModel.InsertCommand = ReactiveCommand.Create<int>(OnInsert);  
        _editorModel.ContextMenuCommand = ReactiveCommand.Create<Control>(OnContextMenu); 
        _editorModel.FileDropCommand = _inputController.FileDropCommand;
    }
        
    private void OnShowFiles()
    {
        _editorModel.HostScreen.Router.Navigate.Execute(new InputFilesViewModel(_editorModel.HostScreen));
    }
    
    /// <summary>
    /// Builds a fresh flyout on every call, with Save and Open items, and shows it below the
    /// control that raised the command.
    /// </summary>
    private void OnContextMenu(Control sender)
    {
        var menu = new MenuFlyout();
        List<MenuItemViewModel> menuItems =
        [
            new ("Save Recipe", OnSaveRecipe),
            new ("Open Recipe", OnLoadRecipe),           
        ];
        menu.ItemsSource = menuItems.ToArray();
        menu.Placement = PlacementMode.Bottom;
        menu.ShowAt(sender);
    }

    /// <summary>
    /// A null result from Open ends the method with nothing changed. The loading overlay is scoped
    /// to the rest of the method. The new editor replaces the current screen through a single Pop
    /// and Push, so going back does not return to the old editor.
    /// </summary>
    private async Task OnLoadRecipe()
    {
        var recipe = await _recipeManager.Open();
        if (recipe == null) return;
        
        using var _ = _showLoading.ShowLoading();
        var factory = new RecipeEditorViewModelFactory(_editorModel.HostScreen);
        var editorModel = await factory.FromRecipe(recipe, _inputController.InputFileTypeIds);
        if (editorModel != null)
        {
            _editorModel.ScreenTracker.Leaving("other_recipe");
            _editorModel.HostScreen.Router.Edit().Pop().Push(editorModel).Execute();
        }
    }
    
    /// <summary>
    /// A failure in either check makes valid true and returns before saving. Because of the ||,
    /// ValidateParameters runs only when ValidateSteps has passed.
    /// </summary>
    private async Task OnSaveRecipe()
    {
        var valid = !await ValidateSteps() 
                    || !await ValidateParameters();
        if (valid) return;

        await _recipeManager.Save(GetRecipe());
    }
    
    /// <summary>
    /// The dialog starts at the desktop, and a null or empty path leaves the directory unchanged.
    /// Setting the user flag stops SetOutputDirectory from replacing a folder the user picked.
    /// </summary>
    private async Task OnSelectOutputDirectory()
    {
        var path = await _platformService.ShowOpenFolderDialogAsync(_platformService.GetDesktopPath());
        if (!string.IsNullOrEmpty(path))
        {
            _editorModel.OutputDirectory = path;
            _editorModel.UserSelectedOutputDirectory = true;
        }
    }
    
    /// <summary>
    /// The tracker records Pressed before validation but Ran only after both checks pass, so a
    /// blocked run counts only as pressed. The jobs view model is initialized before navigating to
    /// it, so a failed init never shows the jobs screen.
    /// </summary>
    private async Task OnRun()
    {
        _editorModel.SelectedStep.Controller.AbortPreview();
        _editorModel.ScreenTracker.Pressed();

        if (!await ValidateSteps()) return;
        if (!await ValidateParameters()) return;

        _editorModel.ScreenTracker.Ran();

        var recipe = GetRecipe();
        var jobs = new JobsViewModel(_editorModel.HostScreen);
        try
        {
            await jobs.InitAsync(recipe, _editorModel.Inputs.ToArray());
            
            await _editorModel.HostScreen.Router.Navigate.Execute(jobs);
            await jobs.RunAsync();
        }
        catch (Exception ex)
        {
            var (lockToCurrent, openCurrent) = await JobsController.HandleInitException(
                ex,
                jobs.IsCancellationRequested,
                recipe,
                _editorModel.HostScreen,
                _inputController,
                _telemetryService,
                _messageBoxService,
                _activationService);

            if (lockToCurrent != null)
                await _editorModel.HostScreen.Router.Navigate.Execute(lockToCurrent);

            if (openCurrent)
                await OnRun();
        }
    }
    
    /// <summary>
    /// Any step still of type Options blocks the run, and the warning names only the first such
    /// step. With none left, it returns true without a message.
    /// </summary>
    private async Task<bool> ValidateSteps()
    {
        var operations = _editorModel.Steps.Where(e => e.Type == RecipeStepType.Options).ToArray();
        if (operations.Any())
        {
            var operationStep = operations.FirstOrDefault();
            await _messageBoxService.ShowWarning("You need to select an option in the '" + operationStep?.Title + "' step.");
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// The Output step is last, so StepCount - 2 is the step just before it. With [A, B, Output]
    /// and B selected at 1: if B's SkillType is Unknown, a search step goes in at 1, in front of B;
    /// if B's SkillType is known, it goes in at 2, after B. Other cases (Output selected, or an
    /// Unknown step elsewhere) fall through and add the step just before Output.
    /// </summary>
    public void OnAppend()
    {
        if (_editorModel.SelectedIndex == _editorModel.StepCount - 2)
        {
            if (_editorModel.SelectedStep.SkillType == SkillType.Unknown)
            {
                OnInsert(_editorModel.SelectedIndex);
                return;
            }
        }

        if (_editorModel.SelectedStep.SkillType != SkillType.Unknown
            && _editorModel.SelectedStep.Type != RecipeStepType.Output)
        {
            OnInsert(_editorModel.SelectedIndex + 1);
            return;
        }
        
        // Only this fall-through path stops the preview here; the earlier paths rely on OnInsert
        // doing it.
        _editorModel.SelectedStep.Controller.AbortPreview();
        var searchStep = new RecipeStepViewModel(_editorModel, RecipeStepType.Search, null, "Add Step");
        var insertIndex = _editorModel.StepCount - 1;
        _editorModel.StepSource.Insert(insertIndex, searchStep);
        // After the insert, the new search step sits at the insert index and Output has moved one
        // place further down, so the insert index points at the new step and not at Output.
        _editorModel.SelectedIndex = insertIndex;
    }
    
    /// <summary>
    /// The step already at index, and everything after it, shifts down by one, and the new search
    /// step becomes the selection.
    /// </summary>
    public void OnInsert(int index)
    {
        _editorModel.SelectedStep.Controller.AbortPreview();
        var searchStep = new RecipeStepViewModel(_editorModel, RecipeStepType.Search, null, "Insert Step");
        _editorModel.StepSource.Insert(index, searchStep);
        _editorModel.SelectedIndex = index;
    }
    
    /// <summary>
    /// Selection moves to the new skill step before its command loads. The null-forgiving operator
    /// only silences the nullable warning; it performs no check.
    /// </summary>
    public async Task OnInsert(int index, string command)
    {
        _editorModel.SelectedStep.Controller.AbortPreview();
        var skillModel = new RecipeStepViewModel(_editorModel, RecipeStepType.Skill);
        _editorModel.StepSource.Insert(index, skillModel);
        _editorModel.SelectedIndex = index;
        await skillModel.LoadCommandAsync(command!, true);
    }
        
    /// <summary>
    /// The old step at index is dropped in favour of a search step, and the selection stays on the
    /// same position.
    /// </summary>
    public void OnChange(int index)
    {
        _editorModel.SelectedStep.Controller.AbortPreview();
        
        var searchStep = new RecipeStepViewModel(_editorModel, RecipeStepType.Search, null, "Change Step");
        _editorModel.StepSource.ReplaceAt(index, searchStep);
        _editorModel.SelectedIndex = index;
    }
        
    /// <summary>
    /// The copy goes directly after its source and takes only the source's Command and SkillId;
    /// everything else comes from loading the source's blueprint. If the copy was disposed while
    /// loading, the selection is not moved to it.
    /// </summary>
    public async Task OnDuplicate(int index)
    {
        _editorModel.SelectedStep.Controller.AbortPreview();
        
        var blueprintStep = _editorModel.StepSource.Items.ElementAt(index);
            
        var clonedStep = new RecipeStepViewModel(_editorModel, RecipeStepType.Skill);
        _editorModel.StepSource.Insert(index + 1, clonedStep);

        var definition = new RecipeStep
        {
            Command = blueprintStep.Command,
            SkillId = blueprintStep.SkillId
        };

        await clonedStep.LoadBlueprintAsync(blueprintStep.Blueprint!, definition);
        if (clonedStep.Controller.IsDisposed) return;
            
        _editorModel.SelectedIndex = index + 1;
    }
        
    /// <summary>
    /// An index of -1 means no step, and the Output step is never removed. The preview is stopped
    /// before either check.
    /// </summary>
    public void OnDelete(int index)
    {
        _editorModel.SelectedStep.Controller.AbortPreview();
        
        if (index == -1) return;
        if (_editorModel.StepSource.Items.ElementAt(index).Type == RecipeStepType.Output) return;
            
        _editorModel.StepSource.RemoveAt(index);
            
        // If you delete a skill in the middle; and after that is only output; then search is deleted
        var steps = _editorModel.StepSource.Items.ToArray();
        // Example: deleting Skill at 0 from [Skill, Search, Output] leaves [Search, Output]. That
        // has no skills and one search step, so the list is emptied and the selection is left
        // alone.
        var skillCount = steps.Count(e => e.Type == RecipeStepType.Skill);
        if (skillCount == 0)
        {
            var searchCount = steps.Count(e => e.Type == RecipeStepType.Search);
            if (searchCount == 1)
            {
                _editorModel.StepSource.Clear();
                return;
            }
        }

        // Keeps the same step selected when an earlier one goes: with 3 selected and 1 deleted,
        // the selection becomes 2.
        if (index < _editorModel.SelectedIndex)
        {
            _editorModel.SelectedIndex -= 1;
        }
       
        // The variable holds the step now at the selection. Example: [A, B, Output] with B
        // selected at 1; deleting B leaves Output at 1, so the selection steps back to A. The step
        // finally selected then refreshes its output path template.
        var deleted = _editorModel.StepSource.Items.ElementAt(_editorModel.SelectedIndex);
        if (deleted.Type == RecipeStepType.Output)
        {
            _editorModel.SelectedIndex -= 1;
            deleted = _editorModel.StepSource.Items.ElementAt(_editorModel.SelectedIndex);
        }
        
        deleted.UpdateOutputPathTemplate();
    }
        
    /// <summary>
    /// The step swaps with its neighbour and the selection follows it; the down variant below
    /// mirrors this with index + 1.
    /// </summary>
    public void OnMoveUp(int index)
    {
        _editorModel.SelectedStep.Controller.AbortPreview();
        
        if (index == -1) return;
        _editorModel.StepSource.Edit(x => x.Move(index, index - 1));
        _editorModel.SelectedIndex = index - 1;
    }
    
    public void OnMoveDown(int index)
    {
        _editorModel.SelectedStep.Controller.AbortPreview();

        if (index == -1) return;
        _editorModel.StepSource.Edit(x => x.Move(index, index + 1));
        _editorModel.SelectedIndex = index + 1;
    }

    /// <summary>
    /// Unlike OnInsert, this stops no preview. The selection moves only after the command loads,
    /// and only if the new step was not disposed meanwhile.
    /// </summary>
    public async Task OnReplace(int index, string command)
    {
        var skillModel = new RecipeStepViewModel(_editorModel, RecipeStepType.Skill);
        _editorModel.StepSource.ReplaceAt(index, skillModel);
        await skillModel.LoadCommandAsync(command!, true);
        if (skillModel.Controller.IsDisposed) return;
        _editorModel.SelectedIndex = index;
    }
    
    /// <summary>
    /// Takes an already built view model, so nothing loads; it returns a completed task to match
    /// the async overload.
    /// </summary>
    public Task OnReplace(int index, RecipeStepViewModel skillModel)
    {
        _editorModel.StepSource.ReplaceAt(index, skillModel);
        _editorModel.SelectedIndex = index;
        return Task.CompletedTask;
    }
    
     /// <summary>
     /// The list is built inside one StepSource.Edit, so subscribers see a single change. Only the
     /// first platform alternative is used. Its sequence manifest is expanded into one step per
     /// entry when its id starts with "Recipe" or it is flagged as a recipe. The flag also rebuilds
     /// the recipe from the manifest, keeping the given verb.
     /// </summary>
     public async Task InitAsync(Blueprint blueprint, Recipe recipe, int selectedIndex)
    {
        List<(RecipeStepViewModel stepModel, RecipeStep definition)> steps = [];
        
        CommandMatch? recipeMatch = null;
        _editorModel.StepSource.Edit(source =>
        {
            var alt = blueprint.GetPlatformAlternatives().FirstOrDefault();
            SequenceSkillManifest? skillManifest = null;
            if (alt != null)
            {
                if (blueprint.GetManifest(alt.FullId) is SequenceSkillManifest sequenceManifest)
                {
                    if (alt.FullId.StartsWith("Recipe") || sequenceManifest.IsRecipe)
                    {
                        skillManifest = sequenceManifest;
                    }

                    if (sequenceManifest.IsRecipe)
                    {
                        recipeMatch = RecipeStepController.GetPresentationMatch(null, sequenceManifest);
                        recipe = Recipe.FromSequence(sequenceManifest, recipe.Verb);
                        
                        // A selectedIndex of 0 is treated as unset and replaced by the first
                        // sequence entry marked IsSelected. Example: flags [no, yes, no] give 1;
                        // with no flagged entry, FirstOrDefault yields 0 again.
                        if (selectedIndex == 0)
                        {
                            selectedIndex = recipe.RecipeSequence
                                .Select((e, i) => (e, i))
                                .Where(t => t.Item1.IsSelected)
                                .Select(t => t.Item2)
                                .FirstOrDefault();
                        }
                    }
                }
            }

            if (skillManifest != null)
            {
                // Zip pairs manifest steps with recipe entries by position and stops at the
                // shorter one. Only the first skill id of each SkillStep is used, and any other
                // step kind throws BlueprintException as not supported.
                foreach (var (item, definition) in skillManifest.SequenceSteps.Zip(recipe.RecipeSequence))
                {
                    switch (item)
                    {
                        case SkillStep skillStep:
                        {
                            var skillId = skillStep.SkillIds.First(); 
                            var stepViewModel = new RecipeStepViewModel(_editorModel, RecipeStepType.Skill);
                            
                            // Preserve category from blueprint
                            var stepDefinition = definition.WithSkillId(skillId);
                            if (!string.IsNullOrEmpty(skillStep.Category))
                            {
                                stepDefinition = stepDefinition.WithCategory(skillStep.Category);
                            }
                            
                            steps.Add((stepViewModel, stepDefinition));
                            source.Add(stepViewModel);
                            break;
                        }
                        default:
                            throw new BlueprintException(recipe, _inputController.InputFileTypeIds, BlueprintExceptionType.NotSupported);
                    }
                }
            }
            else
            {
                // Without an expanded sequence, the editor gets a single skill step built from the
                // first recipe entry.
                var firstDefinition = recipe.RecipeSequence.FirstOrDefault();
                
                // Preserve category from blueprint
                if (alt != null && alt.CommandMatch?.Category != null)
                {
                    firstDefinition = firstDefinition.WithCategory(alt.CommandMatch.Category);
                }
                
                var stepViewModel = new RecipeStepViewModel(_editorModel, RecipeStepType.Skill);
                steps.Add((stepViewModel, firstDefinition));
                source.Add(stepViewModel);
            }
            
            // Output is appended last on both paths, which the append and delete logic depends on.
            var outputStep = new RecipeStepViewModel(_editorModel, RecipeStepType.Output, "Save");
            source.Add(outputStep);
                
        });

        // Loading awaits, so it runs after the Edit block, one step at a time in list order, once
        // the selection is set.
        _editorModel.SelectedIndex = selectedIndex;
        foreach (var (item, definition) in steps)
        {
            await item.LoadBlueprintAsync(blueprint, definition);
        }
            
        _editorModel.OutputFileNameConflictStrategy = _args.OutputFileNameConflictStrategy;
        // Priority for the template: the command-line template, then the recipe's template unless
        // it equals the default, then the view model's current value, then the default. Example:
        // empty argument, default recipe template, and view model value "X" keep "X".
        _editorModel.OutputPathTemplate = !string.IsNullOrEmpty(_args.OutputPathTemplate)
            ? _args.OutputPathTemplate
            : !string.IsNullOrEmpty(recipe.OutputPathTemplate) && recipe.OutputPathTemplate != Resources.DefaultPathTemplate
                ? recipe.OutputPathTemplate : _editorModel.OutputPathTemplate ?? Resources.DefaultPathTemplate;
        // The recipe's folder is used only if it exists on disk or OutputParser treats it as
        // special. It is then marked as user-selected so the automatic choice leaves it alone.
        if (!string.IsNullOrEmpty(recipe.OutputDirectory)
            && (Directory.Exists(recipe.OutputDirectory) || OutputParser.IsSpecialDirectory(recipe.OutputDirectory)))
        {
            _editorModel.OutputDirectory = recipe.OutputDirectory;
            _editorModel.UserSelectedOutputDirectory = true;
        }
        
        // Stores the presentation match as an interest for the current input file types through a
        // queued storage write. Matches starting with '@' are not stored.
        if (recipeMatch != null)
        {
            if (recipeMatch.Match.StartsWith('@')) return;
            var fileTypeIds = _inputController.InputFileTypeIds;
            StorageWriter.Default.Enqueue(db => db.CommandInterests.Add(fileTypeIds, recipeMatch.Match, recipeMatch.Category));
        }
    }
     
     /// <summary>
     /// Recomputes the folder on every input change set that holds no Move; a set mixing a move
     /// with other changes is skipped too. The caller owns the returned subscription and disposes
     /// it to stop updates.
     /// </summary>
     public IDisposable BindOutputDirectory()
     {
         return _inputController.InputSource.Connect()
             .Where(e => e.All(f => f.Reason != ListChangeReason.Moved))
             .Do(_ =>
             {
                 SetOutputDirectory();
             })
             .Subscribe();
     }
    
    /// <summary>
    /// An output folder equal to any of these tokens, including the "&lt;Directory&gt;" written
    /// below, ends the method at once, before the empty-input reset at its end.
    /// </summary>
    public void SetOutputDirectory()
    {
        if (new string[]
            {
                "<Directory>",
                "<Desktop>",
                "<Documents>",
                "<Downloads>",
                "<Pictures>",
                "<Music>",
                "<Videos>",
                "<Usb>"
            }
            .FirstOrDefault(e => e == _editorModel.OutputDirectory) != null)
        {
            return;
        }

        // The automatic choice applies only when there are inputs and no user pick. Inputs whose
        // folder is the temp directory are left out, with both paths compared after trimming
        // trailing separators.
        if (_inputController.InputSource.Count > 0
            && !_editorModel.UserSelectedOutputDirectory)
        {
            var tempPath = IntegrationUtils.GetTempDirectoryPathWithoutCreating();
            var inputParentDirectoryPaths = _inputController.InputSource.Items
                .Where(e => Path.TrimEndingDirectorySeparator(e.AbsoluteDirectory) != Path.TrimEndingDirectorySeparator(tempPath))
                .Select(e => e.AbsoluteDirectory)
                .Distinct().ToArray();
            

            // When the last skill step's cardinality is IsAtLeastXToOne, the output goes to the
            // inputs' shared root, or the desktop without one. This check wins over the folder
            // count.
            var last = _editorModel.StepSource.Items.LastOrDefault(e => e.Type == RecipeStepType.Skill);
            if (last != null && last.GetCardinality().IsAtLeastXToOne)
            {
                _editorModel.OutputDirectory = _inputController.InputSource.Items.SharedRoot() ??
                                             IntegrationUtils.GetDesktopDirectoryPath();
                return;
            }

            // Example: /a/x.png and /a/y.png give /a, while /a/x.png and /b/y.png give
            // "<Directory>". If every input sat in the temp directory, the set is empty and the
            // desktop is used.
            if (inputParentDirectoryPaths.Length > 1)
            {
                _editorModel.OutputDirectory = "<Directory>";
            }
            else
            {
                var commonPath = inputParentDirectoryPaths.FirstOrDefault();
                _editorModel.OutputDirectory = commonPath ?? IntegrationUtils.GetDesktopDirectoryPath();
            }
        }

        // With no inputs, both the folder and the user flag are cleared, so the next inputs get an
        // automatic folder again.
        if (_inputController.InputSource.Count == 0)
        {
            _editorModel.OutputDirectory = null;
            _editorModel.UserSelectedOutputDirectory = false;
        }
    }

    /// <summary>
    /// Runs in two stages. Parameter errors from every step are gathered into one warning. Only
    /// when there are none is each step's skill validation awaited in list order, stopping at the
    /// first step that reports errors. Each stage logs a "blocked" telemetry event with its own
    /// kind.
    /// </summary>
    public async Task<bool> ValidateParameters()
    {
        var validations = _editorModel.StepSource.Items.SelectMany(e => e.ValidateParameters()).ToArray();
        if (validations.Any())
        {
            await _messageBoxService.ShowWarning(string.Join(Environment.NewLine, validations.Select(e => e.ErrorText).ToArray()));
            _telemetryService.TrackEvent("blocked", TelemetryCategory.User, properties: new Dictionary<string, string>
            {
                ["reason"] = "validation_failed",
                ["kind"] = "validation"
            });
            return false;
        }
        
        foreach (var item in _editorModel.StepSource.Items)
        {
            var errors = await item.ValidateSkill();
            if (errors.Length > 0)
            {
                await _messageBoxService.ShowWarning(string.Join(Environment.NewLine, errors));
                _telemetryService.TrackEvent("blocked", TelemetryCategory.User, properties: new Dictionary<string, string>
                {
                    ["reason"] = "validation_failed",
                    ["kind"] = "skill_validation"
                });
                return false;
            }
        }

        return true;
    }
    
    public string[] GetInputFileTypeIds(RecipeStepViewModel step)
    {
        return step.GetFileInputCollection().FileTypeIds();
    }
    
    public int GetIndex(RecipeStepViewModel step)
    {
        return _editorModel.GetIndex(step);
    }
    
    /// <summary>
    /// Example: a single step titled "Resize Image" gives "resize image".
    /// </summary>
    public string GetCommand()
    {
        return GetRecipeName().ToLower();
    }

    /// <summary>
    /// steps cuts the list before the filter to skills, so GetRecipe(2) on [SkillA, Search, SkillB,
    /// Output] keeps only SkillA. By default the whole list is used.
    /// </summary>
    public Recipe GetRecipe(int? steps = null)
    {
        var stepCount = steps ?? _editorModel.StepSource.Count;
        return new Recipe
        {
            Version = "1",
            Name = GetRecipeName(),
            Verb = GetVerb(),
            Sequence = _editorModel.StepSource.Items.Take(stepCount)
                .Where(e => e.Type == RecipeStepType.Skill)
                .Select(e => e.GetRecipeStep()).Cast<IRecipeStep>().ToList(),
            OutputDirectory = _editorModel.OutputDirectory,
            OutputFileNameConflictStrategy = _editorModel.OutputFileNameConflictStrategy,
            OutputPathTemplate = _editorModel.OutputPathTemplate
        };
    }

    /// <summary>
    /// A verb is derived only when exactly one non-Output step exists. That step's own Verb wins,
    /// then the verb from a skill's blueprint command; otherwise the result is "Run". Example:
    /// [Search, Output] with no Verb gives "Run".
    /// </summary>
    public string GetVerb()
    {
        if (_editorModel.StepSource.Items.Count(e => e.Type != RecipeStepType.Output) == 1)
        {
            var first = _editorModel.StepSource.Items.ElementAt(0);
            
            // Explicit verb set from search selection takes priority
            if (!string.IsNullOrEmpty(first.Verb))
                return first.Verb;
            
            // Then try to extract from command's verb field
            if (first.Type == RecipeStepType.Skill && first.Blueprint != null)
                return MetaHelper.Verb(first.Blueprint.Command);
        }

        return "Run";
    }
        
    /// <summary>
    /// For a simple recipe, the name is the title of the first list entry; otherwise it is
    /// "Recipe".
    /// </summary>
    public string GetRecipeName()
    {
        if (IsSimpleRecipe())
            return _editorModel.StepSource.Items.ElementAt(0).Title;
            
        return "Recipe";
    }
        
    /// <summary>
    /// Search and Output steps are not counted, so [Skill, Search, Output] is simple.
    /// </summary>
    public bool IsSimpleRecipe()
    {
        return _editorModel.StepSource.Items
                   .Count(e => e.Type is RecipeStepType.Skill or RecipeStepType.Options) == 1;
    }
    
    /// <summary>
    /// The query is deferred, so each loop runs it again. With clear set, every skill step loses
    /// its credits and the summary is rebuilt before all skill steps recompute their credits.
    /// </summary>
    public void UpdateAllCreditSteps(bool clear = false)
    {
        var steps = _editorModel.Steps.Where(e => e.Type == RecipeStepType.Skill);
        if (clear)
        {
            foreach (var step in steps)
            {
                step.CreditsViewModel = null;
                UpdateCreditSummary();
            }
        }
        
        foreach (var step in steps)
        {
            step.UpdateCredits();
        }
    }
    
    /// <summary>
    /// Returns early when Steps is null. Otherwise it replaces the summary with one built from the
    /// non-null credit view models of the skill steps, together with the simple-recipe flag, the
    /// verb and the input count.
    /// </summary>
    public void UpdateCreditSummary()
    {
        if (_editorModel.Steps == null) return;
        var credits = _editorModel.Steps.Where(e => e.Type == RecipeStepType.Skill)
            .Where(e => e.CreditsViewModel != null).Select(e => e.CreditsViewModel)
            .ToArray()!;
        
        _editorModel.CreditSummaryViewModel = RecipeEditorCreditSummaryViewModel.FromCreditsViewModels(
            credits,
            IsSimpleRecipe(),
            GetVerb(),
            _inputController.InputCount,
            _editorModel.HostScreen
            );
    }
}
