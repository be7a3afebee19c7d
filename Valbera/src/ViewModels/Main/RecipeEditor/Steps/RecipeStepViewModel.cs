/*
 * A view model for one step card in the recipe editor. It holds reactive display state and hands
 * loading, validation, preview, credits and output work to a RecipeStepController built in the
 * constructor. Parameters pushed into ParameterSource are filtered, grouped and sorted into
 * GroupedParameters, and several visibility flags are derived from each other and from the
 * editor's ShowSteps. Subscriptions tied to input files, window size, search and preview selection
 * exist only while the view model is activated, and Dispose tears down the shared lifetime and the
 * controller.
 */
namespace Valbera.ViewModels.Main.RecipeEditor.Steps;

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using Unit = ReactiveUI.Primitives.RxVoid;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Core;
using Core.Plugins;
using Core.Plugins.Manifests;
using Core.Plugins.Manifests.Parameters;
using Core.Recipes;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using Valbera.Theme.Helpers;
using Valbera.Theme.Rx;
using Integration;
using Integration.Meta;
using Integration.Utils;
using Main;
using Main.Search;
using Parameters;
using Previews;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Theme;
using Utils;
using Input;

[DebuggerDisplay("{Type}:{SkillType}:{StepIndex}")]
public partial class RecipeStepViewModel : ViewModelBase, ILoadable, IDisposable
{
    /// <summary>
    /// Resolved in the parameterless constructor; stays null in design mode.
    /// </summary>
    [Locate]
    private readonly InputController _inputController;

    [Locate]
    private readonly MainWindowViewModel _mainWindowViewModel;

    /// <summary>
    /// Outside design mode, the located services come from the Splat locator; the other
    /// constructors chain here first.
    /// </summary>
    private RecipeStepViewModel()
    {
        // In the designer neither service is resolved, so both located fields remain null.
        if (Avalonia.Controls.Design.IsDesignMode) return;

        // Splat's GetService returns null for an unregistered type; the null-forgiving operator
        // only silences the warning, so a missing registration surfaces on first use.
        _inputController = Splat.Locator.Current.GetService<InputController>()!;
        _mainWindowViewModel = Splat.Locator.Current.GetService<MainWindowViewModel>()!;
    }

    /// <summary>
    /// Only the ShowParameterOutputOptions subscription is added to this bag, so Dispose tears down
    /// just that one among the derived properties.
    /// </summary>
    private readonly CompositeDisposable _lifetime = new();

    /// <summary>
    /// Assigned through the out parameter of Bind in the public constructor.
    /// </summary>
    private ReadOnlyObservableCollection<ObservableGroup<ParameterViewModel, string?>> _groupedParameters;
    /// <summary>
    /// Full-sized parameters are left out of the grouped list because they are exposed on their own
    /// through FullSizedParameter.
    /// </summary>
    public static readonly Func<ParameterViewModel, bool> _parameterFilter = e => e.IsVisible && !e.IsFullSized;
    /// <summary>
    /// The BehaviorSubject hands its current filter to the Filter operator on connection. Pushing a
    /// filter again, even the same delegate, makes DynamicData re-test every item; UpdateParameters
    /// relies on this after IsVisible or IsFullSized changes.
    /// </summary>
    public readonly BehaviorSubject<Func<ParameterViewModel, bool>> ParameterFilter = new(_parameterFilter);

    public Blueprint Blueprint;

    [Reactive]
    private string? _label;

    [Reactive]
    private string? _descriptorValue;

    [Reactive]
    private string? _produces;

    [Reactive]
    private RecipeStepType _type;

    [Reactive]
    private SkillType? _skillType;

    [Reactive]
    private ObservableCollection<string> _convertTo = [];

    [Reactive]
    private string _convertToToolTip;

    [Reactive]
    private ObservableCollection<string> _convertFrom = [];

    [Reactive]
    private string _convertFromToolTip;

    [Reactive]
    private PreviewViewModel _previewViewModel;

    [Reactive]
    private RecipeStepCreditsViewModel _creditsViewModel;

    [Reactive]
    private ObservableCollection<SkillOptionViewModel> _options = [];
    /// <summary>
    /// Backing field for the lazily created SearchViewModel; null until first read or set.
    /// </summary>
    private SearchViewModel _searchViewModel;

    [Reactive]
    private int _stepIndex;

    [Reactive]
    private string _skillId;

    [Reactive]
    private string _title;

    [Reactive]
    private string _titleTooltip;

    [Reactive]
    private string _description;

    [Reactive]
    private string _help;

    [Reactive]
    private string _helpMarkdown;

    [Reactive]
    private string _noticeMarkdown;

    [Reactive]
    private string _url;

    [Reactive]
    private bool _isCloudSkill;

    [Reactive]
    private bool _isAi;

    [Reactive]
    private bool _isLlmGenerated;

    [Reactive]
    private CategoryType _categoryType;

    [Reactive]
    private bool _hasPreview;

    [Reactive]
    private bool _hasOptions;

    [Reactive]
    private Rect _previewSize;

    [ObservableAsProperty(ReadOnly = false)]
    public partial bool HasFullSizedParam { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial bool ShowParameterOutputOptions { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial bool ShowPreviewFileList { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial bool ShowCategoryIcon { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial bool ShowPreview { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial bool ShowParameters { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial bool ShowCredits { get; }

    /// <summary>
    /// Null when no parameter in ParameterSource is full-sized.
    /// </summary>
    [ObservableAsProperty(ReadOnly = false)]
    public partial ParameterViewModel FullSizedParameter { get; }

    [ObservableAsProperty(ReadOnly = false)]
    public partial Themes StepTheme { get; }

    /// <summary>
    /// Created in the public constructor; init also lets an object initializer replace it.
    /// </summary>
    public RecipeStepController Controller { get; init; }

    public RecipeEditorViewModel RecipeEditor { get; init; }

    public ReadOnlyObservableCollection<ObservableGroup<ParameterViewModel, string?>> GroupedParameters => _groupedParameters;

    /// <summary>
    /// Each change to this list recomputes GroupedParameters, ShowParameters, HasFullSizedParam and
    /// FullSizedParameter.
    /// </summary>
    public SourceList<ParameterViewModel> ParameterSource { get; } = new();

    /// <summary>
    /// Updates the parameters view
    /// </summary>
    public void UpdateParameters() => ParameterFilter.OnNext(_parameterFilter);

    /// <summary>
    /// The parameter pipeline groups items under an empty-string key when Group is null and sorts
    /// each group by ascending Order. Publish with RefCount lets the binding and the change
    /// notification share one upstream subscription. Bind's threshold of 25 resets the bound
    /// collection instead of patching it when a change set is larger.
    /// </summary>
    public RecipeStepViewModel(RecipeEditorViewModel editorViewModel, RecipeStepType type, string? label = null, string? searchHeader = null) : this()
    {
        RecipeEditor = editorViewModel;

        Type = type;
        Label = label.ToTitleCase();
        Controller = new RecipeStepController(this, editorViewModel);
        Controller.CreateCommands();
        // Next, ShowParameterOutputOptions is recomputed from current values on any of three
        // triggers, with SkillType mapped to a constant. It is true only when the editor is not
        // showing steps, no parameter is full-sized and the skill is not Convert; for example,
        // ShowSteps false with SkillType Convert gives false.
        Controller.SetSearchHeader(searchHeader);

        // Bind the observable list to the ReadOnlyObservableCollection
        var parameterListSource = ParameterSource.Connect()
            .Filter(ParameterFilter)
            .GroupOn(e => e.Group ?? "")
            .Transform(group => new ObservableGroup<ParameterViewModel, string?>(group, Comparer<ParameterViewModel>.Create((x, y)
                => x.Order > y.Order ? 1 : x.Order < y.Order ? -1 : 0)))
            .Publish()
            .RefCount();

        // Bind the observable list to the ReadOnlyObservableCollection
        parameterListSource
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out _groupedParameters, 25)
            .Subscribe();

        // Notify the UI when the list changes
        parameterListSource
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(GroupedParameters)));

        // when there is a locked full size param show it over params/preview/credits
        _showParameterOutputOptionsHelper = this.RecipeEditor
           .WhenAnyValue(e => e.ShowSteps)
           .Merge(this.WhenAnyValue(e => e.HasFullSizedParam))
           .Merge(this.WhenAnyValue(e => e.SkillType)
               .Select(e => true))
           .Select(_ => !RecipeEditor.ShowSteps && !HasFullSizedParam && SkillType != Integration.SkillType.Convert)
           .ToProperty(this, x => x.ShowParameterOutputOptions)
           .DisposeWith(_lifetime);

        // ShowParameters serves only as a trigger here. The icon appears when neither a preview
        // nor a full-sized parameter occupies the card.
        _showCategoryIconHelper = this
            .WhenAnyValue(
                e => e.ShowParameters,
                e => e.HasPreview,
                e => e.HasFullSizedParam)
            .Select(e => !HasPreview && !HasFullSizedParam)
            .ToProperty(this, x => x.ShowCategoryIcon);

        // Only assigning a different CreditsViewModel re-evaluates this, because later changes to
        // IsFailure or MinCredits on the same instance are not observed. Credits show on failure
        // or when at least one credit is needed.
        _showCreditsHelper = this
            .WhenAnyValue(e => e.CreditsViewModel)
            .Select(e => e is not null && (e.IsFailure || e.MinCredits > 0))
            .ToProperty(this, x => x.ShowCredits);

        // Skill with Convert gives Brand. Any other Skill, including a null SkillType, gives
        // Warning. Output gives Brand, and every other step type gives Conversion.
        _stepThemeHelper = this.WhenAnyValue(e => e.Type, e => e.SkillType)
            .Select(x => (x.Property1, x.Property2))
            .Select(x => x.Item1 is RecipeStepType.Skill
                ? x.Item2 is Integration.SkillType.Convert ? Themes.Brand : Themes.Warning
                : x.Item1 is RecipeStepType.Output
                    ? Themes.Brand
                    : Themes.Conversion)
            .ToProperty(this, x => x.StepTheme);

        // True when any parameter is visible and not full-sized, or when output options are shown,
        // so a step with only output options still shows the parameters area.
        _showParametersHelper = ParameterSource.Connect()
            .Select(_ => true)
            .Merge(this.WhenAnyValue(e => e.ShowParameterOutputOptions))
            .Select(_ => ParameterSource?.Items?.Any(e => e.IsVisible && !e.IsFullSized) == true || ShowParameterOutputOptions)
            .ToProperty(this, nameof(ShowParameters));

        // Example: HasPreview true with ShowCredits true yields false; credits and a full-sized
        // parameter both take precedence over the preview.
        _showPreviewHelper = this
            .WhenAnyValue(
                e => e.HasFullSizedParam,
                e => e.HasPreview,
                e => e.ShowParameters,
                e => e.ShowCredits)
            .Select(_ => HasPreview && !HasFullSizedParam && !ShowCredits)
            .ToProperty(this, nameof(ShowPreview));

        // The first full-sized parameter in list order is picked again after every list change.
        // The stream is shared by the two helpers below and yields null when none exists.
        var fullSizedSource = ParameterSource.Connect()
            .Select(_ => ParameterSource.Items.FirstOrDefault(e => e.IsFullSized))
            .Publish()
            .RefCount();

        _hasFullSizedParamHelper = fullSizedSource
            .Select(e => e is not null)
            .ToProperty(this, e => e.HasFullSizedParam);

        _fullSizedParameterHelper = fullSizedSource
            .ToProperty(this, x => x.FullSizedParameter);

        // Everything added to disposables is dropped on deactivation and rebuilt on the next
        // activation, including a fresh ShowPreviewFileList helper.
        this.WhenActivated(disposables =>
        {
            this.RecipeEditor.WhenAnyValue(e => e.SelectedPreviewFile)
                .Subscribe(Controller.OnSelectedPreviewFileChanged)
                .DisposeWith(disposables);

            // Any input collection change becomes a plain trigger, shared so that one upstream
            // subscription serves the merge below.
            var inputSourceCollection = _inputController.InputSource.Connect()
                .Select(_ => true)
                .Publish()
                .RefCount();

            // The file list appears only with a visible preview and more than one input; one input
            // gives false.
            _showPreviewFileListHelper = this.WhenAnyValue(e => e.ShowPreview)
                .Merge(inputSourceCollection)
                .Select(_ => ShowPreview && _inputController.InputCount > 1)
                .ToProperty(this, nameof(ShowPreviewFileList))
                .DisposeWith(disposables);

            // DistinctUntilChanged on width and height skips rect updates that only move the
            // window, so the preview re-renders only on a size change.
            _mainWindowViewModel.WindowRect
                .Select(e => (e.Width, e.Height))
                .DistinctUntilChanged()
                .Subscribe(_ => Controller.UpdatePreview(false, updatePreviewParameter: false))
                .DisposeWith(disposables);

            Controller.BindSearchViewModel()
                .DisposeWith(disposables);

            Controller.BindConvertFrom()
                .DisposeWith(disposables);

            // Refreshes the preview once at each activation, independent of window size changes.
            Controller.UpdatePreview(false, updatePreviewParameter: false);
        });
    }

    public string? Command { get; set; }

    public string? Subcommand { get; set; }

    /// <summary>
    /// A plain Subject with no replay, so subscribers see only values pushed after they subscribe.
    /// </summary>
    public Subject<bool> IsLoadedObservable { get; } = new();
    
    /// <summary>
    /// Gets or sets the verb associated with the step
    /// </summary>
    public string? Verb { get; set; }

    /// <summary>
    /// Gets or sets whether the step is loaded.
    /// </summary>
    public bool IsLoaded { get; set; }

    /// <summary>
    /// The controller is null-checked because an initializer may have set it to null.
    /// </summary>
    public void Dispose()
    {
        _lifetime.Dispose();
        Controller?.Dispose();
    }

    /// <inheritdoc cref="RecipeStepController.LoadBlueprintAsync" />
    public Task LoadBlueprintAsync(Blueprint blueprint, RecipeStep? step)
        => Controller.LoadBlueprintAsync(blueprint, step);

    /// <inheritdoc cref="RecipeStepController.LoadCommandAsync" />
    public Task LoadCommandAsync(string command, bool isMatched, string? skillId = null)
        => Controller.LoadCommandAsync(command, null, isMatched, skillId);

    /// <inheritdoc cref="RecipeStepController.GetCardinality" />
    public Cardinality GetCardinality() => Controller.GetCardinality();

    /// <inheritdoc cref="RecipeStepController.GetFileInputCollection" />
    public IFileInputCollection GetFileInputCollection()
    {
        return Controller.GetFileInputCollection();
    }

    /// <inheritdoc cref="RecipeStepController.GetRecipeStep" />
    public RecipeStep GetRecipeStep()
    {
        return Controller.GetRecipeStep();
    }

    /// <summary>
    /// Gets all the files produced by this step
    /// </summary>
    /// <returns>Array of string of the files produced</returns>
    public string[] GetProduces()
    {
        return Controller.GetProduces();
    }

    public void UpdateOutputPathTemplate()
    {
        Controller.UpdateOutputPathTemplate();
    }

    /// <summary>
    /// Validates the parameters in the recipe step
    /// </summary>
    /// <returns>An array of the validation errors</returns>
    public ValidationError[] ValidateParameters()
    {
        return Controller.ValidateParameters();
    }

    /// <summary>
    /// Validates the skill
    /// </summary>
    /// <returns>List of errors</returns>
    public Task<string[]> ValidateSkill()
    {
        return Controller.ValidateSkill();
    }

    public void UpdateCredits()
    {
        Controller.UpdateCredits();
    }

    /// <summary>
    /// These commands are assigned from outside this class and stay null until then.
    /// </summary>
    public ReactiveCommand<Control, Unit> ContextMenuCommand { get; set; }

    public ReactiveCommand<Control, Unit> OptionsCommand { get; set; }

    public ReactiveCommand<Control, Unit> ListingContextMenuCommand { get; set; }

    public ReactiveCommand<Control, Unit> DeleteCommand { get; set; }

    public ReactiveCommand<Control, Unit> DebugMenuCommand { get; set; }

    public ReactiveCommand<Control, Unit> LlmRefineCommand { get; set; }

    public ReactiveCommand<string, Unit> InternalUriCommand { get; set; }

    public SearchViewModel SearchViewModel
    {
        // Created on first read. Setting null makes the next read create a new one, and
        // HasSearchViewModel checks for an instance without triggering creation.
        get => _searchViewModel ??= Controller.CreateSearchViewModel();
        set => _searchViewModel = value;
    }

    public bool HasSearchViewModel => _searchViewModel != null;

    /// <summary>
    /// Includes only the step type; DebuggerDisplay also shows SkillType and StepIndex.
    /// </summary>
    public override string ToString()
    {
        return "RecipeStepViewModel:" + Type;
    }
}
