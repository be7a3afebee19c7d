/*
 * Drives the start screen: it owns a search view model fed by the input controller's file-type and
 * count streams, and routes the user's actions from there. A dropped single recipe file is loaded
 * into the search; any other drop goes to the input controller. Search commands either download
 * pasted URLs or build a recipe editor and navigate to it. When building the editor fails, the
 * exception becomes a search error with suggestions or a banner. The parameterless constructor
 * resolves services first, and the command subscription lives only while the view is active.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Threading;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Localization;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Core;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Main.RecipeEditor;
using Valbera.Utils;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Main.Search;

public class StartSearchViewModel : ViewModelBase, IRoutingViewModel
{
    /// <summary>
    /// These services are resolved by the parameterless constructor and stay null in design mode.
    /// </summary>
    [Locate] private readonly InputController _inputController;
    [Locate] private readonly IShowLoading _showLoading;
    [Locate] private readonly IMessageBoxService _messageBoxService;
    [Locate] private readonly IPlatformService _platformService;
    public SearchViewModel SearchViewModel { get; set; }
    public ReactiveCommand<(object, Avalonia.Input.DragEventArgs), Unit> FileDropCommand { get; set; }
    public IRoutingScreen HostScreen { get; }
    /// <summary>
    /// Chaining to this() runs first, so _inputController is already set when the search view model
    /// is built from its observables.
    /// </summary>
    public StartSearchViewModel(IRoutingScreen hostScreen):this()
    {
        HostScreen = hostScreen;
        SearchViewModel = new SearchViewModel(hostScreen, _inputController.InputFileTypeIdsObservable, _inputController.InputCountObservable, null);
        FileDropCommand = ReactiveCommand.CreateFromTask<(object, Avalonia.Input.DragEventArgs)>(OnDrop);
        // The command subscription is disposed on deactivation, so commands are handled only while
        // the view is active.
        this.WhenActivated(disposables =>
        {
            BindCommandSubject().DisposeWith(disposables);
        });
    }

    /// <summary>
    /// Only exactly one file counts as a recipe drop. Its extension must equal ".recipe" by exact
    /// string comparison, and its contents must pass Recipe.IsRecipe. Several files, even including
    /// a recipe, go to the input controller instead.
    /// </summary>
    private bool IsRecipeDrop(string[] fileNames)
    {
        if (fileNames.Length != 1)
        {
            return false;
        }
        var path = fileNames[0];
        if (System.IO.Path.GetExtension(path) != ".recipe")
        {
            return false;
        }
        if (!Valbera.Core.Recipes.Recipe.IsRecipe(path))
        {
            return false;
        }
        return true;
    }

    private async Task OnDrop((object, Avalonia.Input.DragEventArgs) x)
    {
        var args = x.Item2;
        var fileNames = Valbera.ViewModels.Input.DroppedFiles.Read(args?.DataTransfer, "drop").ToArray();
        if (fileNames.Length == 0)
        {
            return;
        }

        if (IsRecipeDrop(fileNames))
        {
            // If Load returns null, the drop is ignored rather than passed on as input.
            var recipe = Recipe.Load(fileNames[0]);
            if (recipe != null)
            {
                await SearchViewModel.LoadRecipe(recipe);
            }
        }
        else
        {
            // ReactiveCommand.Execute returns an observable that does nothing until subscribed, so
            // the Subscribe call is what runs the drop.
            _inputController.FileDropCommand.Execute(fileNames).Subscribe();
        }
    }

    public IDisposable BindCommandSubject()
    {
#pragma warning disable CS4014
        // The async lambda is not awaited by Subscribe, so each request runs on its own without
        // the subscription waiting for it.
        return SearchViewModel.CommandSubject.Subscribe(async request =>
#pragma warning restore CS4014
        {
            // Only unmatched commands are checked for pasted URLs. If any are found, the search
            // box is cleared and the URLs are downloaded instead of opening an editor.
            if (!request.IsMatched)
            {
                var urls = Valbera.Core.UrlInputHandler.ReadPastedUrls(request.Command);
                if (urls != null)
                {
                    SearchViewModel.SearchString = string.Empty;
                    await _inputController.DownloadUrls(urls);
                    return;
                }
            }

            await OnInitRecipeEditor(request.Command, request.Subcommand, request.TriggerType, request.IsMatched);
        });
    }
    
    private async Task OnInitRecipeEditor(string command, string subcommand, string triggerType, bool isMatched)
    {
        // The banner is hidden before the attempt, so a failure shows only the banner it sets
        // itself.
        SearchViewModel.HideBanner();
        try
        {
            // The loading indicator is scoped to the try block, so it is disposed before the catch
            // block shows any error.
            using var _ = _showLoading.ShowLoading();
            var recipeEditorViewModel = await new RecipeEditorViewModelFactory(HostScreen)
                .FromCommand(
                    command,
                    subcommand,
                    isMatched,
                    triggerType,
                    _inputController.InputFileTypeIds
                );
            // A null result leaves the user on the current screen with no error.
            if (recipeEditorViewModel != null)
            {
                HostScreen.Router.Navigate.Execute(recipeEditorViewModel);
            }
        }
        catch (Exception e)
        {
            var viewModel = SearchViewModel;
            string? bannerMarkdown = null;
            var bannerCommand = "";
            var message = e.Message;
            string[]? options = null;
            string? searchStringSegment = null;
            
            // A failure wrapping a TaskCanceledException returns silently, leaving the search box
            // unchanged.
            if (e.InnerException is TaskCanceledException)
            {
                return;
            }
            // For an unsupported command, a banner is offered only when the input controller knows
            // at least one file extension.
            if (e is BlueprintException { Type: BlueprintExceptionType.UnsupportedCommand })
            {
                var extension =
                    _inputController.Extensions.FirstOrDefault();
                if (!string.IsNullOrEmpty(extension))
                {
                    bannerMarkdown =
                        $"[Send us your .{extension} file](_) and we will try to figure out how to '{((BlueprintException)e).Command}'.";
                    bannerCommand = ((BlueprintException)e).Command;
                }
            }
            else if (e is RecipeParserServiceException { Type: RecipeParserServiceExceptionType.UnrecognizedCommand } unrecognizedException)
            {
                var extension =
                    _inputController.Extensions.FirstOrDefault();
                bannerMarkdown = string.IsNullOrEmpty(unrecognizedException.Command)
                    ? $"[Send us your .{extension} file](_) and we will try to figure this out."
                    : $"[Send us your .{extension} file](_) and we will try to figure out how to '{unrecognizedException.Command}'.";
                message = e.Message;
                bannerCommand = unrecognizedException.Command;
            }
            else if (e is RecipeParserServiceException { Type: RecipeParserServiceExceptionType.MalformedCommand } malformedException)
            {
                message = e.Message;
                options = malformedException.Options;
                searchStringSegment = malformedException.Prompt;
            }

            if (bannerMarkdown != null)
            {
                // Clicking the banner link opens a concierge request carrying the failed command.
                viewModel.ShowBanner(bannerMarkdown, _ =>
                {
                    _platformService.OpenConcierge(PlatformServiceExtensions.ConciergeRequestType.Request, bannerCommand, "(none)");
                });
            }
            var dispatcher = Dispatcher.UIThread;
            // The search view model's properties are set through the UI dispatcher, since the
            // exception may surface off the UI thread.
            await Task.Run(async () =>
            {
                await dispatcher.InvokeAsync(() =>
                {
                    // The typed command is restored with the error message. When options exist,
                    // they are listed with a format built from the command and the highlighted
                    // segment; otherwise the format and results are cleared.
                    viewModel.SearchString = command;
                    viewModel.SearchError = message;
                    if (options != null && options.Length > 0)
                    {
                        viewModel.SearchStringFormat = SearchController.GetSearchStringFormat(command, searchStringSegment);
                        viewModel.SearchResults = new ObservableCollection<SearchItemViewModel>(options.Select(e => new SearchItemViewModel(e)));
                    }
                    else
                    {
                        viewModel.SearchStringFormat = null;
                        viewModel.SearchResults = new ObservableCollection<SearchItemViewModel>();                        
                    }
                    // Focus returns to the search box so the user can edit the command right away.
                    viewModel.SearchFocusCommand.Execute().Subscribe();
                });
            });
            
        }
    }
    
    public string UrlPathSegment { get; } = nameof(StartSearchViewModel);

    /// <summary>
    /// Design mode skips service resolution, so the designer can create this view model without a
    /// container.
    /// </summary>
    public StartSearchViewModel()
    {
        if (!Design.IsDesignMode)
        {
            _inputController = Locator.Current.GetService<InputController>()!;
            _showLoading = Locator.Current.GetService<IShowLoading>()!;
            _messageBoxService = Locator.Current.GetService<IMessageBoxService>()!;
            _platformService = Locator.Current.GetService<IPlatformService>()!;
        }
    }
}
