/*
 * Runs the start screen. It binds the view model's commands, shows drop zones while files are
 * dragged over the window, and opens search or a recipe editor once inputs arrive. On drag enter
 * it prepares the dragged paths and fills the drop zones from the factory's cache or by building
 * them. A drop stores a single recipe file as the selected recipe, or hands the files to the input
 * controller, and can also pick a recommended command from the zone that was hit; ExitDropZones
 * then hides the zones. BindInputs watches the input count and calls GoToSearchOrTriggerRecipe,
 * which navigates to search or pushes a stack of views in one edit. Two counters, _dragGeneration
 * and _pendingLeave, let late async results and stale leave events be ignored.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Banner;
using Valbera.Core.Recipes;
using Valbera.Core.Telemetry;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.Integration.Utils;
using Valbera.Services;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Utils;
using Valbera.ViewModels.Banners;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Main.Jobs;
using Valbera.ViewModels.Main.RecipeEditor;
using Valbera.ViewModels.Main.Search;
using ReactiveUI;
using Serilog;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Valbera.ViewModels.Main.Start;

public class StartController
{
    private readonly StartViewModel _viewModel;
    /// <summary>
    /// Static, so it is shared by every StartController. It is set only when the trigger builds the
    /// view stack, not on the plain go-to-search path, so the CLI command and auto-run are honoured
    /// at most once.
    /// </summary>
    private static bool _hasBeenAutoTriggered;

    [Locate]
    private readonly InputController _inputController;

    [Locate]
    private readonly ProgramArgs _args;

    [Locate]
    private readonly IShowLoading _showLoading;

    [Locate]
    private readonly IMessageBoxService _messageBoxService;

    [Locate]
    private readonly ITelemetryService _telemetryService;

    [Locate]
    private readonly IUpdateService _updateService;

    [Locate]
    private readonly Platform.IPlatformService _platformService;

    [Locate]
    private readonly IActivationService _activationService;

    private readonly DropZonesViewModelFactory _dropZoneFactory;
    private readonly BannerController _bannerController;
    /// <summary>
    /// Bumped by each drag enter that starts loading and by every ExitDropZones. Awaited code
    /// captures the value and drops its result when it has changed since.
    /// </summary>
    private int _dragGeneration;
    /// <summary>
    /// Bumped by both enter and leave. A leave's posted check exits the drop zones only if the
    /// counter still holds the value that leave set.
    /// </summary>
    private int _pendingLeave;

    /// <summary>
    /// Chains to the parameterless constructor, so _args and the other located services are
    /// assigned before they are read here.
    /// </summary>
    public StartController(StartViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        _dropZoneFactory = new DropZonesViewModelFactory();
        _bannerController = new BannerController(BannerArea.Home, _viewModel.HostScreen);

        // Preselects a recipe given on the command line; for example ".../resize.recipe" shows the
        // name "resize".
        if (!string.IsNullOrEmpty(_args.RecipePath))
        {
            _viewModel.RecipePath = _args.RecipePath;
            _viewModel.RecipeName = Path.GetFileNameWithoutExtension(_args.RecipePath);
        }
    }

    public async Task RefreshBanner() =>
        _viewModel.Banner = await _bannerController.RefreshAsync();

    /// <summary>
    /// Must run after construction, because the commands close over the located services and the
    /// view model.
    /// </summary>
    public void BindCommands()
    {
        _viewModel.SelectFilesFromComputerCommand =
            ReactiveCommand.CreateFromTask(() => _inputController.OnSelectFilesFromComputer());

        _viewModel.SelectFilesOtherCommand = ReactiveCommand.Create<Control>(SelectFilesOther);

        _viewModel.DragFilesEnterCommand =
            ReactiveCommand.CreateFromTask<(object sender, DragEventArgs e)>(OnDragFilesEnter);

        _viewModel.DragFilesLeaveCommand =
            ReactiveCommand.Create<(object sender, DragEventArgs e)>(OnDragFilesLeave);

        _viewModel.DropCommand =
            ReactiveCommand.CreateFromTask<(object sender, DragEventArgs e)>(OnDrop);

        _viewModel.ClearRecipeCommand = ReactiveCommand.Create(() =>
        {
            _viewModel.RecipePath = null;
            _viewModel.RecipeName = null;
        });
    }

    /// <summary>
    /// Two drop paths: with no drop zones loaded, the dropped data is read and prepared here; with
    /// zones and recommendations present, the sender's Tag picks a recommended command, and the
    /// zone inputs are still processed below.
    /// </summary>
    private async Task OnDrop((object sender, DragEventArgs e) x)
    {
        string command = null;

        try
        {
            var inputs = _viewModel?.DropZonesViewModel?.Inputs;

            if (inputs == null)
            {
                var filePaths = DroppedFiles.Read(x.e?.DataTransfer, "drop").ToArray();

                if (filePaths.Any())
                {
                    inputs = (await _inputController.PrepareInputs(filePaths))
                        .ToList();
                }
            }
            else if (_viewModel.DropZonesViewModel.Recommendations != null && _viewModel.DropZonesViewModel.Recommendations.Any())
            {
                if (x.sender is Control control && control.Tag is string str)
                {
                    // Tag "1" with three recommendations selects the second one's Command; an
                    // index past the end leaves command null. A parse failure lands in the empty
                    // catch.
                    int index = int.Parse(str);

                    if (index < _viewModel.DropZonesViewModel.Recommendations.Count)
                    {
                        command = _viewModel.DropZonesViewModel.Recommendations[index].Command;
                    }
                }
            }

            if (inputs != null)
            {
                var fileNames = inputs.Select(e => e.FullPath).ToArray();

                //Check if is recipe
                if (IsRecipeDrop(fileNames))
                {
                    // A single valid recipe file only becomes the selected recipe and is not
                    // processed as input. GoToSearchOrTriggerRecipe loads it later.
                    _viewModel.RecipePath = inputs.First().FullPath;
                    _viewModel.RecipeName = Path.GetFileNameWithoutExtension(_viewModel.RecipePath);
                }
                else //Process as files
                {
                    _inputController.ProcessInputs(inputs.ToArray(), InputEvent.Drop);
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs even when an exception was swallowed, so the zones are always hidden and any
            // in-flight enter work is invalidated.
            await ExitDropZones(command);
        }
    }

    /// <summary>
    /// True only for exactly one path whose extension is exactly ".recipe" (case-sensitive) and
    /// that Recipe.IsRecipe accepts; an empty array gives false.
    /// </summary>
    private bool IsRecipeDrop(string[] fileNames)
    {
        if (fileNames.Length != 1) return false;

        var first = fileNames[0];

        if (Path.GetExtension(first) != ".recipe") return false;

        return Recipe.IsRecipe(first);
    }

    private async Task OnDragFilesEnter((object sender, DragEventArgs e) x)
    {
        // Counts the enter so that a leave posted just before it sees a changed value and does not
        // close the zones.
        _pendingLeave++;

        // Zones open only for a fresh, non-recipe drag while no recipe is selected and no inputs
        // are loaded yet.
        if (_viewModel.ShowDropZones) return;

        var filePaths = DroppedFiles.Read(x.e?.DataTransfer, "drag-enter").ToArray();

        if (filePaths.Length == 0) return;

        if (IsRecipeDrop(filePaths)) return;
        if (!string.IsNullOrEmpty(_viewModel.RecipePath)) return;
        if (_inputController.InputSource.Items.Any()) return;

        if (filePaths.Any())
        {
            _viewModel.ShowDropZones = true;
            // Captures this drag's generation; any later enter-with-load or exit makes the awaited
            // results below stale.
            var drag = ++_dragGeneration;

            try
            {
                var inputs = (await _inputController.PrepareInputs(filePaths, true)).ToList();

                // A leave, drop or newer drag happened during preparation, so this result is
                // discarded.
                if (drag != _dragGeneration) return;

                // Inputs with no recognised file types abort through the catch, which hides the
                // zones.
                if (!inputs.FileTypeIds().Any()) throw new AbortedException();

                //Get from cache
                var cachedZones = await _dropZoneFactory.Get(inputs);

                if (cachedZones != null)
                {
                    // Checked again after the cache lookup, because that await can also overlap a
                    // newer drag or exit.
                    if (drag != _dragGeneration) return;

                    _viewModel.DropZonesViewModel = cachedZones;
                }
                else
                {
                    //Temporary show no results
                    _viewModel.DropZonesViewModel = new DropZonesViewModel(null, true);

                    //Load in background
                    var createdZones = await _dropZoneFactory.Create(inputs);

                    // Zone creation can be slow; another check stops an outdated result from
                    // replacing newer zones.
                    if (drag != _dragGeneration) return;

                    _viewModel.DropZonesViewModel = createdZones;
                }
            }
            catch (Exception)
            {
                // Only the current drag may hide the zones; a failure from a stale drag leaves
                // newer state alone.
                if (drag != _dragGeneration) return;

                _viewModel.ShowDropZones = false;
                _viewModel.DropZonesViewModel = null;
            }
        }
    }

    private void OnDragFilesLeave((object sender, DragEventArgs e) x)
    {
        // Dragging across child elements fires leave then enter, so exiting is deferred rather
        // than done at once.
        var leave = ++_pendingLeave;

#pragma warning disable CS4014
        //Wait for potential new enter drag events
        Dispatcher.UIThread.Post(() =>
        {
            // Background priority lets queued enter events run first and bump _pendingLeave. For
            // example, this leave sets 4 and an enter makes it 5, so the check fails and the zones
            // stay. The ExitDropZones task is not awaited.
            if (leave == _pendingLeave) ExitDropZones(null);

        }, DispatcherPriority.Background);
#pragma warning restore CS4014
    }

    private void SelectFilesOther(Control sender)
    {
        // Offers clipboard, URL and path sources in a flyout placed below the control that was
        // clicked.
        var menu = new MenuFlyout
        {
            ItemsSource = new[]
            {
                new ViewModels.Menu.MenuItemViewModel("From Clipboard", _inputController.Clipboard.PasteFiles),
                new ViewModels.Menu.MenuItemViewModel("From URL", _inputController.SelectFilesByUrl),
                new ViewModels.Menu.MenuItemViewModel("From Path", _inputController.SelectFilesByPath)


            },
            Placement = PlacementMode.Bottom
        };

        menu.ShowAt(sender);
    }

    /// <summary>
    /// The caller owns the returned subscription and must dispose it. Only counts above zero
    /// trigger navigation.
    /// </summary>
    public IDisposable BindInputs()
    {
        return _inputController.InputCountObservable.Where(e => e > 0)
            .Do(GoToSearchOrTriggerRecipe)
            .Subscribe();
    }

    private async void GoToSearchOrTriggerRecipe(int count)
    {
        var firstRun = !_hasBeenAutoTriggered;
        // A CLI command counts only on the first trigger across all instances.
        var fromCli = firstRun && !string.IsNullOrEmpty(_args.Command);

        // With neither a CLI command nor a selected recipe, the inputs just lead to the search
        // view.
        if (!fromCli && StringUtils.IsNullOrEmpty(_viewModel.RecipePath))
        {
            //Go to Search
            await _viewModel.HostScreen.Router.Navigate.Execute(
                    new StartSearchViewModel(_viewModel.HostScreen)
                );

            return;
        }

        JobsViewModel jobsViewModel = null;

        // Set before the awaits below, so triggers arriving meanwhile don't repeat the CLI command
        // or auto-run.
        _hasBeenAutoTriggered = true;

        using (var loading = _showLoading.ShowLoading())
        {
            // The stack starts with search, so navigating back from an editor or jobs view lands
            // on search.
            var create = new List<IRoutingViewModel>
            {
                new StartSearchViewModel(_viewModel.HostScreen)
            };

            var fileTypeIds = _inputController.InputSource.Items.FileTypeIds();

            //From cli
            if (fromCli)
            {
                var factory = new RecipeEditorViewModelFactory(_viewModel.HostScreen);

                var recEditor = await factory.FromCommand(
                    _args.Command,
                    _args.Subcommand, true, TelemetrySearchRequest.TRIGGER_SELECTED_CLI,
                    fileTypeIds);

                if (recEditor != null)
                {
                    create.Add(recEditor);
                }
            }
            //From dropped recipe
            else if (!StringUtils.IsNullOrEmpty(_viewModel.RecipePath))
            {
                var factory = new RecipeEditorViewModelFactory(_viewModel.HostScreen);

                Recipe recipe = null;

                try
                {
                    recipe = Recipe.Load(
                        _viewModel.RecipePath);
                }
                catch (Exception ex)
                {
                    // A recipe that fails to load is reported, and no editor is added.
                    await _messageBoxService.ShowException(ex);
                }

                var recEditor = recipe == null ? null : await factory.FromRecipe(
                    recipe, fileTypeIds);

                if (recEditor != null)
                {
                    create.Add(recEditor);
                }

                // Cleared whether or not loading succeeded, so the next inputs go to search.
                _viewModel.RecipePath = null;
                _viewModel.RecipeName = null;
            }

            //Check if selected routing vm is recipe editorviewmodel
            var last = create.Last() as RecipeEditorViewModel;

            // Auto-run needs all four: an editor, the first trigger, the Run flag and valid
            // parameters.
            if (last != null
                && firstRun
                && _args.Run
                && await last.ValidateParameters())
            {
                var recipe = last.GetRecipe();

                //Proceed silently
                while (true)
                {
                    try
                    {
                        jobsViewModel = new JobsViewModel(_viewModel.HostScreen);

                        await jobsViewModel.InitAsync(recipe, _inputController.InputSource.Items.ToArray());

                        create.Add(jobsViewModel);

                        break;
                    }
                    catch (Exception e)
                    {
                        // Read before the reference is cleared, because the handler needs to know
                        // whether the init was cancelled.
                        var isCancellationRequested = jobsViewModel.IsCancellationRequested;

                        jobsViewModel = null;

                        var handleInitException = await JobsController.HandleInitException(
                            e,
                            isCancellationRequested,
                            recipe,
                            _viewModel.HostScreen,
                            _inputController,
                            _telemetryService,
                            _messageBoxService,
                            _activationService);

                        if (handleInitException.fallback != null)
                            create.Add(handleInitException.fallback);

                        if (!handleInitException.navigateToInputs)
                            break;
                    }
                }
            }

            // The whole stack is pushed in one router edit, so the intermediate views are never
            // rendered.
            try
            {
                //Push new views at once - no renders
                _viewModel.HostScreen.Router.Edit()
                    .Push(create)
                    .Execute();
            }
            catch (Exception ex)
            {
                await _messageBoxService.ShowException(ex);
            }
        }

        //Run job at once
        if (jobsViewModel != null)
        {
            try
            {
                // Runs after the loading indicator's using block has ended, so the job is not
                // shown behind it.
                await jobsViewModel.RunAsync();
            }
            catch (Exception ex)
            {
                await _messageBoxService.ShowException(ex);
            }
        }
    }

    private async Task ExitDropZones(string command)
    {
        // Invalidates any drag-enter work still awaiting, so it cannot reopen the zones.
        _dragGeneration++;
        _viewModel.ShowDropZones = false;
        _viewModel.DropZonesViewModel = null;

        if (!string.IsNullOrEmpty(command))
        {
            var startSearchViewModel = new StartSearchViewModel(_viewModel.HostScreen);

            var factory = new RecipeEditorViewModelFactory(_viewModel.HostScreen);

            // Builds an editor from the chosen recommendation and the file types of the current
            // inputs; if the factory returns null, nothing is pushed.
            var recEditor = await factory.FromCommand(
                command, null,
                true, TelemetrySearchRequest.TRIGGER_SELECTED_DROPZONE,
                _inputController.InputFileTypeIds);

            if (recEditor != null)
            {
                //Push new views at once - no renders
                _viewModel.HostScreen.Router.Edit()
                    .Push(startSearchViewModel, recEditor)
                    .Execute();
            }
        }
    }

    public StartController()
    {
        // In design mode no services are located, and every located field stays null.
        if (Design.IsDesignMode) return;

        _inputController = Locator.Current.GetService<InputController>();
        _args = Locator.Current.GetService<ProgramArgs>();
        _showLoading = Locator.Current.GetService<IShowLoading>();
        _messageBoxService = Locator.Current.GetService<IMessageBoxService>();
        _telemetryService = Locator.Current.GetService<ITelemetryService>();
        _updateService = Locator.Current.GetService<IUpdateService>();
        _platformService = Locator.Current.GetService<Platform.IPlatformService>();
        _activationService = Locator.Current.GetService<IActivationService>();
    }
}
