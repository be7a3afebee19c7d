/*
 * Connects a search view model to the current input files, a background search helper, the
 * recommendations controller and search telemetry, and publishes each command the user picks on
 * CommandSubject. The parameterless constructor resolves shared services from the Splat locator
 * unless in design mode; the full constructor then builds the helpers. Callers then run
 * CreateCommands and the Bind methods, keeping each returned disposable for as long as the
 * subscription should live. Typed text goes through OnSearchRefresh to SearchHelper, whose Results
 * come back into UpdateSearch on the main thread. Choices from search, suggestions and the matches
 * page all end up as CommandSearchRequest values on the same subject.
 */
using Avalonia.Controls;
using DynamicData;
using Valbera.Core.Recipes;
using Valbera.Core.Search;
using Valbera.Core.Telemetry;
using Valbera.Integration;
using Valbera.Integration.Meta;
using Valbera.Services;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.Controls.SearchControl;
using Valbera.Theme.Controls.SuggestionControl;
using Valbera.Utils;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Main.InputFiles;
using Valbera.ViewModels.Main.Matches;
using Valbera.ViewModels.Main.RecipeEditor;
using Valbera.ViewModels.Menu;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
namespace Valbera.ViewModels.Main.Search;

public class SearchController
{
    /// <summary>
    /// Chains to the parameterless constructor first, so _pluginManager is already resolved when
    /// the search helper is built from its search engine.
    /// </summary>
    public SearchController(SearchViewModel viewModel, bool removeFilesNotMatchedByBlueprint, IObservable<string[]> fileTypesIdsObservable, IObservable<int> inputCountObservable) : this()
    {
        _viewModel = viewModel;
        _removeFilesNotMatchedByBlueprint = removeFilesNotMatchedByBlueprint;
        _fileTypesIdsObservable = fileTypesIdsObservable;
        _inputCountObservable = inputCountObservable;
        _recommendationsController = new RecommendationsController(CommandSubject);
        _searchHelper = new SearchHelper(_pluginManager.SearchEngine, RxSchedulers.TaskpoolScheduler.AsScheduler());
    }

    /// <summary>
    /// The recommendations controller is handed the instance held here at construction time.
    /// </summary>
    public ISubject<CommandSearchRequest> CommandSubject { get; set; } =
        new Subject<CommandSearchRequest>();

    public SearchController()
    {
        // In design mode no service is resolved and every located field stays null.
        if (!Avalonia.Controls.Design.IsDesignMode)
        {
            _inputController = Locator.Current.GetService<InputController>();
            _pluginManager = Locator.Current.GetService<Core.Plugins.AbstractPluginManager>();
            _messageBoxService = Locator.Current.GetService<IMessageBoxService>();
            _mainWindowController = Locator.Current.GetService<MainWindowController>();
            _session = Locator.Current.GetService<SessionData>();
            _telemetrySearchRecorder = Locator.Current.GetService<TelemetrySearchRecorder>();
            _recipeManager = Locator.Current.GetService<Services.RecipeManager>();
            _showLoading = Locator.Current.GetService<IShowLoading>();
        }
    }

    [Locate] private readonly InputController _inputController;
    [Locate] private readonly Core.Plugins.AbstractPluginManager _pluginManager;
    [Locate] private readonly IMessageBoxService _messageBoxService;
    [Locate] private readonly MainWindowController _mainWindowController;
    [Locate] private readonly SessionData _session;
    [Locate] private readonly TelemetrySearchRecorder _telemetrySearchRecorder;
    [Locate] private readonly Services.RecipeManager _recipeManager;
    [Locate] private readonly IShowLoading _showLoading;

    private readonly SearchViewModel _viewModel;
    private readonly bool _removeFilesNotMatchedByBlueprint;
    private readonly IObservable<string[]> _fileTypesIdsObservable;
    private readonly IObservable<int> _inputCountObservable;
    private string[]? _lastFileTypeIds;
    private readonly RecommendationsController _recommendationsController;
    private readonly SearchHelper _searchHelper;


    /// <summary>
    /// Needs the constructor's services; commands either go straight to the input controller or to
    /// the private handlers below.
    /// </summary>
    public void CreateCommands()
    {
        _viewModel.SelectFilesMenuCommand = ReactiveCommand.Create<Control>(_inputController.OnSelectFilesMenu);
        _viewModel.RemoveInputCommand = _inputController.CreateRemoveInputCommand;
        _viewModel.RemoveAllInputCommand = _inputController.CreateRemoveAllInputCommand;
        _viewModel.SearchRefreshCommand = ReactiveCommand.Create<string>(OnSearchRefresh);
        _viewModel.SearchCompleteCommand = ReactiveCommand.Create<Theme.Controls.SearchControl.SearchResult>(OnSearchComplete);
        // The lambda calls OnShowMatches with no category, so it uses the default of null.
        _viewModel.ShowMatchesCommand = ReactiveCommand.CreateFromTask(() => OnShowMatches());
        _viewModel.ContextMenuCommand = ReactiveCommand.Create<Control>(OnContextMenu);
        _viewModel.ShowFilesCommand = ReactiveCommand.Create(OnShowFiles);
        _viewModel.NavigateToCommand =  ReactiveCommand.Create<SuggestionItem>(OnNavigateTo);
        _viewModel.NavigateToCategoryCommand =  ReactiveCommand.CreateFromTask<SuggestionGroup>(OnNavigateToCategory);
    }

    private async Task OnNavigateToCategory(SuggestionGroup group)
    {
        await OnShowMatches(group.Category);
    }

    private void OnNavigateTo(SuggestionItem item)
    {
        // External suggestion items are logged as a selected interest and the rest as a selected
        // recommendation; either way the request counts as matched and has no subcommand.
        var triggerType =  item.IsExternal 
            ? TelemetrySearchRequest.TRIGGER_SELECTED_INTEREST 
            : TelemetrySearchRequest.TRIGGER_SELECTED_RECOMMENDATION;
        
        CommandSubject?.OnNext(new CommandSearchRequest(item.Command,null, triggerType, true));
    }

    private void OnShowFiles()
    {
        _viewModel.HostScreen.Router.Navigate.Execute(new InputFilesViewModel(_viewModel.HostScreen));
    }

    /// <summary>
    /// Builds a flyout with a single "Open Recipe" entry and shows it below the control that raised
    /// the command.
    /// </summary>
    private void OnContextMenu(Control sender)
    {
        var flyout = new MenuFlyout();
        var items = new List<MenuItemViewModel>()
        {
            new MenuItemViewModel("Open Recipe", OnOpenRecipe),
        };
        
        flyout.ItemsSource = items.ToArray();
        flyout.Placement = PlacementMode.Bottom;
        flyout.ShowAt(sender);
    }

    private async Task OnOpenRecipe()
    {
        // A null recipe from Open ends the flow without showing a loader or navigating.
        var recipe = await _recipeManager.Open();
        if (recipe == null)
            return;
        await LoadRecipe(recipe);
    }
    
    public async Task LoadRecipe(Recipe recipe)
    {
        // The loading indicator is disposed once navigation finishes or an exception escapes; a
        // null view model from the factory skips navigation.
        using (_showLoading.ShowLoading())
        {
            var vm = await new RecipeEditorViewModelFactory(_viewModel.HostScreen).FromRecipe(recipe, _inputController.InputFileTypeIds);
            if (vm != null)
                await _viewModel.HostScreen.Router.Navigate.Execute(vm);
        }
    }
    
    /// <summary>
    /// Any exception from building, initialising or navigating to the matches page is shown in a
    /// message box instead of reaching the command.
    /// </summary>
    internal async Task OnShowMatches(string category = null)
    {
        try
        {
            using (_mainWindowController.ShowLoading())
            {
                // CommandAction is passed in so commands picked on the matches page are published
                // with the matches trigger.
                var vm = new MatchesViewModel(_viewModel.HostScreen, _viewModel.InputFileTypeIds, CommandAction);
                await vm.InitAsync(category);
                await _viewModel.HostScreen.Router.Navigate.Execute(vm);
            }
        }
        catch (Exception e)
        {
            await _messageBoxService.ShowException(e);
        }
    }

    /// <summary>
    /// Returns one CompositeDisposable holding all three subscriptions. A non-empty searchWatermark
    /// always wins; otherwise a count of 2 or more gives the plural wording, and 1 or 0 give the
    /// singular.
    /// </summary>
    public IDisposable BindModel(string searchWatermark)
    {
        var d = new CompositeDisposable();
        
        //bind labels
        _inputController.InputCountObservable
            .Select(e => !string.IsNullOrEmpty(searchWatermark) ? searchWatermark : e > 1 ? "What would you like to do with these files?" : "What would you like to do with this file?")
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .BindTo(_viewModel, x => x.SearchWatermark)
            .DisposeWith(d);
        // Exactly one type id other than "*" yields " ." plus that type's extension plus "
        // skills"; empty, wildcard or several ids yield just " skills".
        _fileTypesIdsObservable
            .Select(e => e.Length == 1 && e[0] != "*"  ? " ." + FileTypes.GetExtension(e[0]) + " skills" : " skills")
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .BindTo(_viewModel, x => x.LabelFileTypeSkills)
            .DisposeWith(d);
        //pass through selected types
        _fileTypesIdsObservable
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .BindTo(_viewModel, x => x.InputFileTypeIds)
            .DisposeWith(d);
        
        return d;
    }

    /// <summary>
    /// Buffer(2, 1) pairs each count with the one before it: 3 then 0 gives [3, 0] and records an
    /// abort, while 2 then 1, 0 then 0, or the lone first value do not.
    /// </summary>
    public IDisposable BindFilesRemoved()
    {
        return _inputController.InputCountObservable
            .Buffer(2, 1)
            .Where(e => e.Count == 2 && e[0] > 0 && e[1] == 0)
            .Subscribe(_ =>
            {
                _telemetrySearchRecorder.TriggerAborted("files_removed");
            });

    }

    /// <summary>
    /// Resets the skill count and list before subscribing. File type changes and view activation,
    /// which supplies the input controller's current ids, are merged. A 100 ms throttle then lets a
    /// burst produce one update carrying only its last value.
    /// </summary>
    public  IDisposable BindRecommendations()
    {
        _viewModel.SkillCount = 0;
        
        _viewModel.Recommendations = new();
        
        return Observable.Merge(_fileTypesIdsObservable
            .Where((e) => e != null && _lastFileTypeIds == null || !e.SequenceEqual(_lastFileTypeIds)),
            _viewModel.Activator.Activated
                .Select((e) => _inputController.InputFileTypeIds))
            .Throttle(TimeSpan.FromMilliseconds(100))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(UpdateRecommendationsAsync);
    }

    /// <summary>
    /// Results are moved to the main thread before UpdateSearch touches view model properties.
    /// </summary>
    public IDisposable BindSearchHelper()
    {
        return _searchHelper
            .Results
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(UpdateSearch);
    }

    /// <summary>
    /// Empty results when the list is unset or still shows items log a zero-hit entry (only for
    /// non-blank text) and clear the list. Empty results on an already empty list fall through:
    /// they are logged with 0 items, counted as an executed search and set a fresh empty list. Type
    /// ids are joined with ";".
    /// </summary>
    private void UpdateSearch(SearchResults results)
    {
        if (results.IsEmpty())
        {
            if (_viewModel.SearchResults == null|| _viewModel.SearchResults.Any())
            {
                //telemetry
                if (!string.IsNullOrWhiteSpace(results.SearchString))
                {
                    _telemetrySearchRecorder.Log(results.SearchString, 0, string.Join(";", _inputController.InputFileTypeIds));
                }
                
                _viewModel.SearchResults = new();
                return;
            }
        }
            
        _telemetrySearchRecorder.Log(results.SearchString, results.Items.Length, string.Join(";", _inputController.InputFileTypeIds));
            
        _session.IncrExecutedSearches();
        
        _viewModel.SearchResults = new(ToSearchItemViewModels(results.Items));
        _viewModel.SearchError = null;
        _viewModel.SearchStringFormat = null;
    }
    /// <summary>
    /// Sends the text together with the current input file types; matches arrive later through
    /// Results.
    /// </summary>
    private void OnSearchRefresh(string searchText)
    {
        _searchHelper.Push(searchText, _inputController.InputFileTypeIds);
    }
    
    private IEnumerable<SearchItemViewModel> ToSearchItemViewModels(IEnumerable<Core.Search.SearchResult> results)
    {
        return results.Select(e => new SearchItemViewModel()
        {
            DisplayString = e.DisplayString,
            HighlightString = e.HighlightString
        });
    }
    
    /// <summary>
    /// Aborts the pending search before the list is cleared below. A chosen item gives its display
    /// string and counts as matched; free search text is used as typed and unmatched; any other
    /// kind leaves an empty command.
    /// </summary>
    private void OnSearchComplete(Theme.Controls.SearchControl.SearchResult result)
    {
        _searchHelper.Abort();
        
        var command = "";
        var isMatched = false;
        if (result.ResultKind == SearchResultKind.Command)
        {
            command = result.GetResultAs<SearchItemViewModel>().DisplayString;
            isMatched = true;
        }
        else if (result.ResultKind == SearchResultKind.Search)
        {
            command = result.GetResultAs<string>();
        }

        _viewModel.SearchResults = new();

        // if command begins with an addtional keyword begin with @ e.g. "@File:boot.img open terminal"
        string? subCommand = null;
        // For "@File:boot.img open terminal" the first space is at 14, so command becomes
        // "@File:boot.img" and subCommand "open terminal". Without a space nothing is split and
        // subCommand stays null.
        if (System.Text.RegularExpressions.Regex.IsMatch(command, @"^@[A-Za-z0-9]{2,}"))
        {
            var i = command.IndexOf(' ');
            if (i > 0)
            {
                subCommand = command.Substring(i + 1);
                command = command.Substring(0, i);
                isMatched = true;
            }
        }
        
        CommandSubject.OnNext(new CommandSearchRequest(command, subCommand, TelemetrySearchRequest.TRIGGER_SELECTED_SEARCH, isMatched));
    }
    
    /// <summary>
    /// Async void: the Subscribe call returns at once, and the view model is only updated after the
    /// awaited fetch finishes.
    /// </summary>
    public async void UpdateRecommendationsAsync(string[]? fileTypeIds)
    {
            (var recommendations, var skillCount) = await _recommendationsController.GetRecommendationsAsync(fileTypeIds);

          
            _viewModel.SkillCount = skillCount;
            
            _viewModel.Recommendations = new(recommendations);

    }

    /// <summary>
    /// Used by the matches page for the command it picks, always marked as matched with no
    /// subcommand.
    /// </summary>
    private void CommandAction(string command)
    {
        CommandSubject.OnNext(new CommandSearchRequest(command, null, TelemetrySearchRequest.TRIGGER_SELECTED_MATCHES, true));
    }

    /// <summary>
    /// Value carried on CommandSubject; both Equals overloads and GetHashCode use all four
    /// properties.
    /// </summary>
    public struct CommandSearchRequest
    {
        public CommandSearchRequest(string command, string subcommand, string triggerType, bool isMatched)
        {
            Command = command;
            Subcommand = subcommand;
            TriggerType = triggerType;
            IsMatched = isMatched;
        }

        public bool IsMatched { get; set; }

        public string Command { get; set; }
        public string Subcommand { get; set; }
        public string TriggerType { get; set; }

        // override object.Equals
        public override bool Equals(object obj)
        {
            if (obj is CommandSearchRequest request)
            {
                return Command == request.Command  && Subcommand == request.Subcommand && TriggerType == request.TriggerType && IsMatched == request.IsMatched;
            }

            return false;
        }

        public bool Equals(CommandSearchRequest other)
        {
            return Command == other.Command && Subcommand == other.Subcommand && TriggerType == other.TriggerType && IsMatched == other.IsMatched;
        }

        // override object.GetHashCode
        public override int GetHashCode()
        {
            return HashCode.Combine(Command, Subcommand, TriggerType, IsMatched);
        }
    }
    
    /// <summary>
    /// Puts a {0} placeholder in place of the first case-insensitive occurrence of the trimmed
    /// segment. For "convert photo.png to jpg" with "PHOTO.PNG", index 8 gives "convert {0} to
    /// jpg". Returns null when either input is null or blank, when they are equal after trimming,
    /// or when the segment is absent.
    /// </summary>
    public static string? GetSearchStringFormat(string command, string segment)
    {
        command = command?.Trim();
        segment = segment?.Trim();

        if (string.IsNullOrEmpty(segment) || string.IsNullOrEmpty(command))
        {
            return null;
        }

        if (command == segment)
        {
            return null;
        }

        // Look for a case-insensitive occurrence of `segment` in `command`,
        // so we can replace the first occurrence with a {0} placeholder.
        int index = command.IndexOf(segment, StringComparison.OrdinalIgnoreCase);

        if (index >= 0)
        {
            return command.Remove(index, segment.Length).Insert(index, "{0}");
        }
        
        return null;
    }
}
