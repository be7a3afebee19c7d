/*
 * Runs the recipe editor screen. It keeps the recipe's steps in a SourceList and, while the view
 * is active, derives counts, the selected step and visibility flags from that list. Edits,
 * validation and credit work go to a RecipeEditorController built over this instance. The public
 * constructor chains to the private one, which locates the input and telemetry services, then
 * builds the controller, screen tracker, commands and output directory before registering the
 * per-activation bindings. Leave reports the screen to telemetry and then disposes the router
 * watch, back command and step lifetimes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Controls;
using DynamicData;
using DynamicData.Binding;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Theme.Rx;
using Valbera.Core.Telemetry;
using Valbera.Integration;
using Valbera.Theme.Helpers;
using Valbera.Utils;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Main.RecipeEditor.Steps;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels.Main.RecipeEditor;

public partial class RecipeEditorViewModel : ViewModelBase, IRoutingViewModel, ILoadable
{
    [Reactive] public partial int SelectedIndex { get; set; }
    [ObservableAsProperty] public partial string SkillVerb { get; }
    [Reactive] public partial bool ExpandOutputOptions { get; set; }
    [ObservableAsProperty] public partial bool ShowSteps { get; }
    [ObservableAsProperty] public partial bool HasFullSizedParam { get; }

    [Reactive] public partial string OutputDirectory { get; set; }
    [Reactive] public partial string OutputPathTemplate { get; set; }
    public bool UserSelectedOutputDirectory { get; set; }
    [Reactive] public partial OutputFileNameConflictStrategies OutputFileNameConflictStrategy { get; set; }

    [Reactive] public partial IInputViewModel? SelectedPreviewFile { get; set; }

    [Reactive] public partial RecipeEditorCreditSummaryViewModel CreditSummaryViewModel { get; set; }

    public IRoutingScreen HostScreen { get; }
    private void LeaveWhenRemovedFromRouter()
    {
        var router = this.HostScreen?.Router;
        // A watch is set up only once, and only while this view model is actually in the router's
        // navigation stack, so there is a removal to wait for.
        if (this._routerWatch != null || router is null || !router.NavigationSource.Items.Contains(this)) return;
        // Take(1) makes Leave run a single time, on the first navigation change after this view
        // model is no longer in the stack.
        this._routerWatch =
            router.NavigationChanged
                .Where(_ => !router.NavigationSource.Items.Contains(this))
                .Take(1)
                .Subscribe(_ => this.Leave());
    }

    internal void Leave()
    {
        // Abandon reports the screen before anything is disposed, and it swallows its own
        // failures, so the disposals below always run.
        Abandon();
        _routerWatch?.Dispose();
        BackCommand?.Dispose();
        // Disposing this DisposeMany subscription also disposes the steps still held in
        // StepSource.
        _stepLifetimes.Dispose();
    }

    public RecipeScreenTracker ScreenTracker { get; }

    public void Abandon(string? how = null)
    {
        try
        {
            var screen = DescribeScreen();
            // With no reason given, a changed set of file types while files remain is reported as
            // "new_files". For example, "a" was shown at first activation, now "a;b" with 2 files
            // leads to "new_files". With 0 files, `how` stays null.
            if (how == null && _shownFileTypes != null && screen.FileTypes != _shownFileTypes && screen.FileCount > 0)
                how = "new_files";
            ScreenTracker.Left(screen, how);
        }
        catch { }
    }

    internal RecipeScreenTracker.Screen DescribeScreen()
    {
        // Only Skill and Options steps count as actions. SkillId is reported only when there is
        // exactly one of them.
        var actions = StepSource.Items
            .Where(e => e.Type is RecipeStepType.Skill or RecipeStepType.Options)
            .ToArray();
        var summary = CreditSummaryViewModel;
        var note = "none";
        // A missing subscription takes precedence over credit state. With no summary, or nothing
        // required, the note stays "none" and Credits falls back to 0.
        if (summary != null)
        {
            if (summary.RequireSubscription && !summary.HasSubscription) note = "subscription";
            else if (summary.RequireCredits) note = summary.HasEnoughCredits ? "credits" : "not_enough_credits";
        }
        return new RecipeScreenTracker.Screen
        {
            Skill = _controller.GetRecipeName(),
            SkillId = actions.Length == 1 ? actions[0].SkillId : null,
            FileTypes = string.Join(";", _inputController.InputFileTypeIds),
            FileCount = _inputController.InputCount,
            StepCount = actions.Length,
            CostNote = note,
            Credits = summary?.Credits ?? 0
        };
    }

    /// <summary>
    /// The list order is the step order. The index-based helpers further down read StepSource.Items
    /// directly.
    /// </summary>
    public SourceList<RecipeStepViewModel> StepSource { get; } = new();

    public string UrlPathSegment { get; } = nameof(RecipeEditorViewModel);

    /// <summary>
    /// Indicates the view has been loaded
    /// </summary>
    public Subject<bool> IsLoadedObservable { get; } = new();

    private readonly RecipeEditorController _controller;
    [Locate] private readonly InputController _inputController;
    [Locate] private readonly ITelemetryService _telemetryService;

    /// <summary>
    /// Outside design mode, the located services come from the Splat locator; the other
    /// constructors chain here first.
    /// </summary>
    private RecipeEditorViewModel()
    {
        // In the designer the located fields stay null, and anything using them afterwards gets
        // null.
        if (Avalonia.Controls.Design.IsDesignMode) return;

        _inputController = Splat.Locator.Current.GetService<InputController>()!;
        _telemetryService = Splat.Locator.Current.GetService<ITelemetryService>()!;
    }

    private string? _shownFileTypes;
    private bool _creditsNeedUpdate;

    private ReadOnlyObservableCollection<IInputViewModel>? _inputs;
    private ReadOnlyObservableCollection<RecipeStepViewModel>? _steps;
    private ReadOnlyObservableCollection<RecipeStepViewModel>? _stepsWithConditionalSave;
    private readonly IDisposable _stepLifetimes;
    private IDisposable? _routerWatch;

    #region ObservableAsPropertyHelpers
    [ObservableAsProperty]
    public partial int InputCount { get; }

    [ObservableAsProperty]
    public partial string[] InputFileTypeIds { get; }

    [ObservableAsProperty]
    public partial int StepCount { get; }

    [ObservableAsProperty]
    public partial int SkillOrSearchStepCount { get; }

    [ObservableAsProperty]
    public partial int SkillStepCount { get; }

    [ObservableAsProperty]
    public partial RecipeStepViewModel? SelectedStep { get; }
    #endregion

    #region Reactive Commands
    public ReactiveCommand<Control, Unit>? SelectFilesMenuCommand { get; set; }

    public ReactiveCommand<Unit, Unit>? SelectOutputDirectoryCommand { get; set; }

    public ReactiveCommand<IInputViewModel, Unit>? RemoveInputCommand { get; set; }

    public ReactiveCommand<Unit, Unit>? RemoveAllInputCommand { get; set; }

    public ReactiveCommand<Unit, Unit>? ShowFilesCommand { get; set; }

    public ReactiveCommand<Unit, Unit>? BackCommand { get; set; }

    public ReactiveCommand<Unit, Unit>? RunCommand { get; set; }

    public ReactiveCommand<Unit, Unit>? AppendCommand { get; set; }

    public ReactiveCommand<int, Unit>? InsertCommand { get; set; }

    public ReactiveCommand<Control, Unit>? ContextMenuCommand { get; set; }

    /// <summary>
    /// Use this to allow users to drop files into the edit recipe screen
    /// </summary>
    public ReactiveCommand<string[], Unit>? FileDropCommand { get; set; }
    #endregion

    /// <summary>
    /// The private constructor runs first, so _telemetryService is already set when the screen
    /// tracker is created. Commands and the output directory are set up once here, not on each
    /// activation.
    /// </summary>
    public RecipeEditorViewModel(IRoutingScreen hostScreen) : this()
    {
        HostScreen = hostScreen;
        _controller = new RecipeEditorController(this);
        ScreenTracker = new RecipeScreenTracker(_telemetryService);
        _controller.CreateCommands();
        _controller.SetOutputDirectory();
        // This subscription lives for the whole view model, not for one activation, so steps are
        // disposed as they leave the list until Leave ends it.
        _stepLifetimes = StepSource.Connect().DisposeMany().Subscribe();

        this.WhenActivated(disposables =>
        {
            LeaveWhenRemovedFromRouter();
            // The file types are captured only at the first activation. Later activations keep
            // that value, so Abandon compares against what was first shown.
            _shownFileTypes ??= string.Join(";", _inputController.InputFileTypeIds);
            ScreenTracker.Shown();

            // Skip(1) drops the first count emitted, so credits are refreshed only on later
            // changes to the number of inputs.
            _inputController.InputCountObservable
                .Skip(1)
                .Subscribe(_ => UpdateCreditsForInputs())
                .DisposeWith(disposables);

            _inputController.InputSource.Connect().ObserveOn(RxSchedulers.MainThreadScheduler)
                .Bind(out _inputs)
                .Subscribe()
                .DisposeWith(disposables);
            // Bind only assigns _inputs when subscribed, and the Inputs getter raises no
            // notification of its own, so bound views are told here that the collection was
            // replaced.
            this.RaisePropertyChanged(nameof(Inputs));

            _inputCountHelper = _inputController.InputCountObservable
                .ToProperty(this, x => x.InputCount)
                .DisposeWith(disposables);

            _inputFileTypeIdsHelper = _inputController.InputFileTypeIdsObservable
                .ToProperty(this, x => x.InputFileTypeIds)
                .DisposeWith(disposables);

            StepSource.EnsureIndex(x => x.StepIndex, uiScheduler: RxSchedulers.MainThreadScheduler.AsScheduler())
                .DisposeWith(disposables);

            StepSource.Connect().ObserveOn(RxSchedulers.MainThreadScheduler)
                .Bind(out _steps)
                .Subscribe()
                .DisposeWith(disposables);
            this.RaisePropertyChanged(nameof(Steps));
            
            // AutoRefresh on StepIndex re-sorts the list when steps move. The filter predicate
            // stream re-applies the filter whenever a step's type or neighbour may have changed.
            StepSource.Connect()
                .AutoRefresh(x => x.StepIndex)
                .Filter(StepsWithConditionalSaveFilterChanged(StepSource, IsValidForConditionalSave))
                .Sort(SortExpressionComparer<RecipeStepViewModel>.Ascending(x => x.StepIndex))
                .Bind(out _stepsWithConditionalSave)
                .Subscribe()
                .DisposeWith(disposables);
            this.RaisePropertyChanged(nameof(StepsWithConditionalSave));
            
            // Both counts are recomputed from the full item list on every change set rather than
            // from the change set itself.
            _skillOrSearchStepCountHelper = StepSource.Connect()
                .Select(_ => StepSource.Items.Count(e => e.Type is RecipeStepType.Skill or RecipeStepType.Search or RecipeStepType.Options))
                .ToProperty(this, x => x.SkillOrSearchStepCount)
                .DisposeWith(disposables);
            
            _skillStepCountHelper = StepSource.Connect()
                .Select(_ => StepSource.Items.Count(e => e.Type is RecipeStepType.Skill or RecipeStepType.Options))
                .ToProperty(this, x => x.SkillStepCount)
                .DisposeWith(disposables);

            // Any list change, or a change to a step's SkillId or Type, recomputes the skill ids
            // of the skill steps and refreshes all step credits on the main thread.
            StepSource.Connect()
                .AutoRefresh(e => e.SkillId)
                .AutoRefresh(e => e.Type)
                .SubscribeOn(RxSchedulers.TaskpoolScheduler)
                .Select(_ => StepSource.Items.Where(e => e.Type == RecipeStepType.Skill))
                .Select(e => e.Select(f => f.SkillId).ToArray())
                .DistinctUntilChanged()
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    UpdateAllCreditSteps();
                })
                .DisposeWith(disposables);

            _hasFullSizedParamHelper = StepSource.Connect()
                .AutoRefresh(x => x.HasFullSizedParam)
                .Select(_ => StepSource.Items.Any(f => f.HasFullSizedParam))
                .ToProperty(this, x => x.HasFullSizedParam)
                .DisposeWith(disposables);

            _stepCountHelper = StepSource.CountChanged
                .ToProperty(this, x => x.StepCount)
                .DisposeWith(disposables);

            // ShowSteps is true when there are more than two steps or any step has a full-sized
            // parameter. For example, 2 steps with no full-sized parameter gives false, while 3
            // steps gives true.
            _showStepsHelper = this.WhenAnyValue(x => x.StepCount, x => x.HasFullSizedParam)
                .Select(x => x is { Property1: > 2 } or { Property2: true })
                .ToProperty(this, x => x.ShowSteps)
                .DisposeWith(disposables);

            // Each list change is mapped to -1 only to force re-evaluation. The lambda ignores
            // that value and reads the current SelectedIndex, so SelectedStep follows inserts and
            // removals.
            _selectedStepHelper = this.WhenAnyValue(x => x.SelectedIndex).Merge(
                    StepSource.Connect().Select(_ => -1)
                )
                .Select(_ =>
                {
                    // An empty list or an out-of-range index gives null. For example,
                    // SelectedIndex 3 with 3 steps gives null.
                    if (StepSource.Items == null || !StepSource.Items.Any() || SelectedIndex < 0 ||
                        SelectedIndex > StepSource.Count - 1)
                        return null!;

                    return StepSource.Items.ElementAt(SelectedIndex);
                })
                .DistinctUntilChanged()
                .ToProperty(this, x => x.SelectedStep)
                .DisposeWith(disposables);
            
            _skillVerbHelper = StepSource.Connect()
                .Select(_ => _controller.GetVerb())
                .ToProperty(this, x => x.SkillVerb)
                .DisposeWith(disposables);

            // Once the input count reaches zero, the leave reason is recorded and the router pops
            // back to the start screen.
            _inputController.InputCountObservable.Where(e => e == 0)
                .Do(_ =>
                {
                    ScreenTracker.Leaving("files_removed");
                    HostScreen.Router.Edit().PopTo<Start.StartViewModel>().Execute();
                })
                .Subscribe()
                .DisposeWith(disposables);

            // Navigates back when no skill steps remain and at most one search step is left. For
            // example, one search step plus one output step gives counts 0, 1, 2 and triggers it.
            // A step count of 0 is excluded.
            this.WhenAnyValue(e => e.SkillStepCount, e => e.SkillOrSearchStepCount, e => e.StepCount)
                .Where(e => e is { Property1: 0, Property2: <= 1, Property3: not 0 })
                .Subscribe(_ =>
                {
                    ScreenTracker.Leaving("steps_removed");
                    HostScreen.Router.NavigateBack.Execute();
                })
                .DisposeWith(disposables);

            _controller.BindOutputDirectory()
                .DisposeWith(disposables);

            // A credits-update message only sets the flag. The full refresh with clearing is
            // deferred to the next activation, which resets the flag first.
            if (_creditsNeedUpdate)
            {
                _creditsNeedUpdate = false;
                _controller.UpdateAllCreditSteps(clear: true);
            }
        });

        // The handler receives the editor instance and only marks credits as stale, so it runs
        // even while the view is inactive.
        MessageBus.Current.Listen<UxMessages.UpdateCreditsMessage>()
            .SubscribeWeakly(this, (editor, _) => editor._creditsNeedUpdate = true);
    }

    /// <summary>
    /// Updates the credits of every step after the inputs change
    /// </summary>
    internal void UpdateCreditsForInputs()
    {
        // Asks each step to recompute its own credits. This is called when the input count changes
        // after activation.
        foreach (var step in StepSource.Items)
            step.UpdateCredits();
    }

    /// <summary>
    /// Emits the same predicate at start, on any list change, and whenever a step's Type, SkillType
    /// or StepIndex changes, so DynamicData's Filter re-applies it to every item. The
    /// re-application is needed because the predicate can depend on a step's neighbour, not only on
    /// the step itself.
    /// </summary>
    public static IObservable<Func<T, bool>> StepsWithConditionalSaveFilterChanged<T>(
        SourceList<T> steps,
        Func<T, bool> filter) where T : INotifyPropertyChanged =>
        Observable.Merge(
                steps
                    .Connect()
                    .WhenAnyPropertyChanged(nameof(RecipeStepViewModel.Type), nameof(RecipeStepViewModel.SkillType), nameof(RecipeStepViewModel.StepIndex))
                    .Select(_ => Unit.Default),
                steps.Connect()
                    .Select(_ => Unit.Default)
            )
            .StartWith(Unit.Default)
            .Select(_ => filter);

    public Task InitAsync(Blueprint blueprint, Recipe recipe, int selectedIndex) => _controller.InitAsync(blueprint, recipe, selectedIndex);

    public Recipe GetRecipe(int? steps = null) => _controller.GetRecipe(steps);

    public Task<bool> ValidateParameters() => _controller.ValidateParameters();

    public string[] GetInputFileTypeIds(RecipeStepViewModel viewModel) => _controller.GetInputFileTypeIds(viewModel);

    public bool IsSimpleRecipe() => _controller.IsSimpleRecipe();

    public ReadOnlyObservableCollection<IInputViewModel> Inputs => _inputs;

    public ReadOnlyObservableCollection<RecipeStepViewModel> Steps => _steps;

    public ReadOnlyObservableCollection<RecipeStepViewModel> StepsWithConditionalSave => _stepsWithConditionalSave;

    /// <summary>
    /// Gets the step previous to the provided step
    /// </summary>
    public RecipeStepViewModel? GetPreviousStep(RecipeStepViewModel step)
    {
        // Gives null when the step is first in the list or is not in the list at all (index -1).
        var items = StepSource.Items;
        var index = IndexOf(items, step);
        return index > 0 ? items[index - 1] : null;
    }

    /// <summary>
    /// Gets the closest skill step above the provided step
    /// </summary>
    public RecipeStepViewModel? GetPreviousSkillStep(RecipeStepViewModel step)
    {
        var items = StepSource.Items;
        // Scans upward from the step. If the step is absent, the loop starts at -2 and never runs,
        // so the result is null.
        for (var i = IndexOf(items, step) - 1; i > -1; i--)
        {
            var candidate = items[i];
            if (candidate.Type == RecipeStepType.Skill)
                return candidate;
        }

        return null;
    }
    /// <summary>
    /// Collects every skill step below the given one, in list order. If the step is not in the
    /// list, IndexOf returns -1 and the scan starts at 0, returning all skill steps.
    /// </summary>
    public RecipeStepViewModel[] GetNextSkillSteps(RecipeStepViewModel step)
    {
        var results = new List<RecipeStepViewModel>();
        var items = StepSource.Items;
        for (var i = IndexOf(items, step) + 1; i < items.Count; i++)
        {
            var candidate = items[i];
            if (candidate.Type == RecipeStepType.Skill)
                results.Add(candidate);
        }

        return results.ToArray();
    }

    public int GetIndex(RecipeStepViewModel step) => IndexOf(StepSource.Items, step);

    /// <summary>
    /// IReadOnlyList has no IndexOf, so this scans linearly with the default equality comparer and
    /// returns -1 when the step is not found.
    /// </summary>
    private static int IndexOf(IReadOnlyList<RecipeStepViewModel> items, RecipeStepViewModel step)
    {
        for (var i = 0; i < items.Count; i++)
            if (EqualityComparer<RecipeStepViewModel>.Default.Equals(items[i], step)) return i;
        return -1;
    }

    public void Change(int index) => _controller.OnChange(index);

    public Task Replace(int index, string command) => _controller.OnReplace(index, command);

    public Task Replace(int index, RecipeStepViewModel viewModel) => _controller.OnReplace(index, viewModel);

    public Task Insert(int index, string command) => _controller.OnInsert(index, command);

    public void Delete(int index) => _controller.OnDelete(index);

    public Task Duplicate(int index) => _controller.OnDuplicate(index);

    public void MoveUp(int index) => _controller.OnMoveUp(index);

    public void MoveDown(int index) => _controller.OnMoveDown(index);

    public void Append() => _controller.OnAppend();

    public void UpdateCreditSummary() => _controller.UpdateCreditSummary();

    public void UpdateAllCreditSteps() => _controller.UpdateAllCreditSteps();

    public bool IsLoaded { get; set; }

    /// <summary>
    /// Steps of every type except Output qualify.
    /// </summary>
    private bool IsValidForConditionalSave(RecipeStepViewModel? step)
    {
        if (step is null) return false;
        switch(step.Type)
        {
            case RecipeStepType.Output:
                // An Output step qualifies unless the step just before it is a Library skill. An
                // Output step at index 0 looks up index -1, gets null, and so qualifies.
                var index = StepSource.Items.IndexOf(step);
                var previousStep = StepSource.Items.ElementAtOrDefault(index - 1);
                return previousStep?.SkillType != SkillType.Library;
            default:
                return true;
        }
    }
}
