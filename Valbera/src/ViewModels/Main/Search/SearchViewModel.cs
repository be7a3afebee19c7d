/*
 * View model for a search screen that works on a set of input files and implements
 * IBannerViewModel. A SearchController built around this instance creates the commands once in the
 * constructor. On each activation, the view model binds the shared input list, the file count and
 * its text, and the controller's model, search helper and recommendations. It also navigates back
 * when the inputs run out. Every subscription made on activation is disposed when the view
 * deactivates, so the bindings are rebuilt each time the view is shown.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Controls;
using DynamicData;
using Valbera.Core.Recipes;
using Valbera.ViewModels.Banners;
using Valbera.ViewModels.Input;
using Valbera.Theme.Controls.SearchControl;
using Valbera.Theme.Controls.SuggestionControl;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Integration.Meta;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels.Main.Search;

public partial class SearchViewModel : ViewModelBase, IBannerViewModel
{
    private readonly InputController _inputController;
    private readonly SearchController _controller;
    private ReadOnlyObservableCollection<IInputViewModel>? _inputs;

    [ObservableAsProperty] public partial int InputCount { get; }
    [ObservableAsProperty] public partial string? InputPresentation { get; }

    /// <summary>
    /// Public entry point that resolves the InputController from the Splat service locator and
    /// passes it to the private constructor, with the optional observables and watermark unchanged.
    /// </summary>
    public SearchViewModel(
        IRoutingScreen hostScreen,
        IObservable<string[]>? inputFileTypeIdsObservable = null,
        IObservable<int>? inputCountObservable = null,
        string? searchWatermark = null
    ) : this(
        hostScreen,
        inputFileTypeIdsObservable,
        inputCountObservable,
        searchWatermark,
        Locator.Current.GetService<InputController>())
    {
    }

    public ReactiveCommand<Unit, Unit> SearchFocusCommand { get; } = ReactiveCommand.Create(() => { });

    [Reactive]
    private bool showInputFiles = true;

    private SearchViewModel(
        IRoutingScreen hostScreen,
        IObservable<string[]>? inputFileTypeIdsObservable,
        IObservable<int>? inputCountObservable,
        string? searchWatermark,
        InputController inputController)
    {
        _inputController = inputController;
        HostScreen = hostScreen;

        // Commands are created once here, while the controller's bindings below are created anew
        // on every activation.
        _controller = new SearchController(this, true, inputFileTypeIdsObservable, inputCountObservable);
        _controller.CreateCommands();

        this.WhenActivated(disposables =>
        {
            // Bind replaces _inputs with a fresh read-only view of InputSource on each activation,
            // with changes delivered on the main-thread scheduler so bound UI collections change
            // on the UI thread.
            _inputController.InputSource
                .Connect()
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Bind(out _inputs)
                .Subscribe()
                .DisposeWith(disposables);

            // Inputs is a plain getter over _inputs, so views only see the replaced collection
            // after this notification.
            this.RaisePropertyChanged(nameof(Inputs));

            _controller.BindFilesRemoved()
                .DisposeWith(disposables);

            // As soon as the input count reaches 0, the router goes back, so the screen never
            // stays open with no inputs.
            inputController.InputCountObservable
                .Where(e => e == 0)
                .Do(_ => { HostScreen.Router.NavigateBack.Execute(); })
                .Subscribe()
                .DisposeWith(disposables);

            // Created inside the activation block, so InputCount only follows the count while the
            // view is active.
            _inputCountHelper = inputController.InputCountObservable
                .ToProperty(this, x => x.InputCount)
                .DisposeWith(disposables);

            // Each count is turned into display text by FormatInputPresentation, which reads the
            // controller's current file type ids at that moment.
            _inputPresentationHelper = inputController.InputCountObservable
                .Select(FormatInputPresentation)
                .ToProperty(this, x => x.InputPresentation)
                .DisposeWith(disposables);

            this.RaisePropertyChanged(nameof(Inputs));

            _controller.BindModel(searchWatermark)
                .DisposeWith(disposables);

            _controller.BindSearchHelper()
                .DisposeWith(disposables);

            _controller.BindRecommendations()
                .DisposeWith(disposables);
        });
    }

    /// <summary>
    /// With exactly one file type id and a count of 3, the result is "3 .ext files", where ext
    /// comes from FileTypes.GetExtension. With zero or several ids and a count of 1, the result is
    /// "1 file".
    /// </summary>
    private string FormatInputPresentation(int fileCount)
    {
        var ids = _inputController.InputFileTypeIds;
        if (ids.Length == 1)
        {
            var ext = FileTypes.GetExtension(ids[0]);
            return $"{fileCount} .{ext} {(fileCount == 1 ? "file" : "files")}";
        }

        return $"{fileCount} {(fileCount == 1 ? "file" : "files")}";
    }

    public ReactiveCommand<SuggestionGroup, Unit> NavigateToCategoryCommand { get; set; }
    public ReactiveCommand<SuggestionItem, Unit> NavigateToCommand { get; set; }

    public IRoutingScreen HostScreen { get; set; }
    /// <summary>
    /// Forwards to the controller's subject, so requests pushed here reach the SearchController
    /// directly.
    /// </summary>
    public ISubject<SearchController.CommandSearchRequest> CommandSubject => _controller.CommandSubject;

    /// <summary>
    /// Recipe loading is handled entirely by the controller, and its task is returned to the
    /// caller.
    /// </summary>
    public Task LoadRecipe(Recipe recipe) => _controller.LoadRecipe(recipe);

    public ReadOnlyObservableCollection<IInputViewModel>? Inputs => _inputs;

    [Reactive]
    private string[] inputFileTypeIds;

    [Reactive]
    private ObservableCollection<SearchItemViewModel> searchResults;

    public ReactiveCommand<Control, Unit> SelectFilesMenuCommand { get; set; }
    public ReactiveCommand<Unit, Unit> ShowFilesCommand { get; set; }
    public ReactiveCommand<IInputViewModel, Unit> RemoveInputCommand { get; set; }
    public ReactiveCommand<Unit, Unit> RemoveAllInputCommand { get; set; }
    public ReactiveCommand<string, Unit> SearchRefreshCommand { get; set; }
    public ReactiveCommand<SearchResult, Unit> SearchCompleteCommand { get; set; }
    public ReactiveCommand<Unit, Unit> ShowMatchesCommand { get; set; }
    public ReactiveCommand<Control, Unit> ContextMenuCommand { get; set; }

    [Reactive]
    private string searchString;

    [Reactive]
    private string searchError;

    [Reactive]
    private string searchStringFormat;

    [Reactive]
    private int skillCount;

    [Reactive]
    private string unreadableReason;

    [Reactive]
    private string header;

    [Reactive]
    private BannerViewModel banner;

    [Reactive]
    private string? searchWatermark;

    [Reactive]
    private string? labelFileTypeSkills;

    [Reactive]
    private ObservableCollection<SuggestionGroup> recommendations;
}
