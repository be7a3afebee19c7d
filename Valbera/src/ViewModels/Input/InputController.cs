/*
 * Manages the main window's shared list of inputs. It takes paths from the file dialog,
 * drag-and-drop and the path, URL and clipboard menu entries, turns them into input view models
 * and adds them to the view model's SourceList without duplicates. Paths go through PrepareInputs,
 * which resolves them off the UI thread, shows warnings and the missing-extension prompt; Track
 * then records telemetry and AddInputs appends the results. Live use needs the view-model
 * constructor, which registers this instance with Splat and feeds InputFileTypeIdsObservable from
 * list changes. ReactiveCommand properties and removal helpers expose the same operations to the
 * UI.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Controls;
using Valbera.Core.Exceptions;
using Valbera.Core.Settings;
using Valbera.Core.Telemetry;
using Valbera.Core;
using Valbera.Integration;
using Valbera.Integration.Meta;
using Valbera.Integration.Meta.FileTypeDetector;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Utils;
using Valbera.ViewModels.Main;
using Valbera.ViewModels.Menu;
using DynamicData;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Input;

public class InputController
{
    /// <summary>
    /// Filled from Splat's locator by the parameterless constructor; all stay null in the designer.
    /// </summary>
    [Locate] private readonly MainWindowViewModel _viewModel;
    [Locate] private readonly IMessageBoxService _messageBoxService;
    [Locate] private readonly ISettingsService _settingsService;
    [Locate] private readonly IPlatformService _platformService;
    [Locate] private readonly ITelemetryService _telemetryService;
    [Locate] private readonly ProgramArgs _programArgs;

    /// <summary>
    /// Replays the latest file type IDs to new subscribers; it starts empty and is created only by
    /// the view-model constructor.
    /// </summary>
    public readonly BehaviorSubject<string[]> InputFileTypeIdsObservable;

    public InputController()
    {
        // No services are registered at design time, so the lookups are skipped.
        if (!Design.IsDesignMode)
        {
            _viewModel = Locator.Current.GetService<MainWindowViewModel>();
            _messageBoxService = Locator.Current.GetService<IMessageBoxService>();
            _settingsService = Locator.Current.GetService<ISettingsService>();
            _platformService = Locator.Current.GetService<IPlatformService>();
            _telemetryService = Locator.Current.GetService<ITelemetryService>();
            _programArgs = Locator.Current.GetService<ProgramArgs>();
        }
    }

    /// <summary>
    /// this() resolves the services first, then the located view model is replaced by the one
    /// passed in.
    /// </summary>
    public InputController(MainWindowViewModel viewModel) : this()
    {
        // Later Locator lookups of InputController return this instance.
        Locator.CurrentMutable.RegisterConstant(this);

        _viewModel = viewModel;

        InputFileTypeIdsObservable = new BehaviorSubject<string[]>([]);

        // Each change set recomputes the sorted, distinct IDs from the whole list and pushes them
        // into the subject.
        _viewModel.InputSource
            .Connect()
            .Select(_ => _viewModel.InputSource.Items.FileTypeIds())
            .DistinctUntilChanged()
            .Subscribe(InputFileTypeIdsObservable);
    }

    /// <summary>
    /// Every access builds a new ClipboardController bound to this controller.
    /// </summary>
    public ClipboardController Clipboard => new(this);

    /// <summary>
    /// Shows a flyout below the sender with four input sources, each bound to a handler of this
    /// controller.
    /// </summary>
    public void OnSelectFilesMenu(Control sender)
    {
        var flyout = new MenuFlyout
        {
            Placement = PlacementMode.Bottom,
            ItemsSource = new[]
            {
                new MenuItemViewModel("From Computer", OnSelectFilesFromComputer),
                new MenuItemViewModel("From Clipboard", Clipboard.PasteFiles),
                new MenuItemViewModel("From URL", SelectFilesByUrl),
                new MenuItemViewModel("From Path", SelectFilesByPath),
            }
        };

        flyout.ShowAt(sender);
    }

    public IObservable<int> InputCountObservable => _viewModel.InputSource.CountChanged;
    public int InputCount => _viewModel.InputSource.Count;

    public string[] InputFileTypeIds => _viewModel.InputSource.Items.FileTypeIds();
    public DynamicData.SourceList<IInputViewModel> InputSource => _viewModel.InputSource;

    public string[] Extensions => _viewModel.InputSource.Items.Extensions();

    public void OnRemove(IInputViewModel viewModel) => InputSource.Remove(viewModel);

    public void OnRemoveAll() => InputSource.Clear();

    /// <summary>
    /// The dialog opens at the last used directory and falls back to Documents when that is unset
    /// or no longer exists.
    /// </summary>
    public async Task OnSelectFilesFromComputer()
    {
        var initialDirectory = _settingsService.Current.LastDirectory;
        if (string.IsNullOrEmpty(initialDirectory) || !Directory.Exists(initialDirectory))
        {
            initialDirectory = _platformService.GetDocumentsPath();
        }

        var files = await _platformService.ShowOpenFileDialogAsync(
            directory: initialDirectory,
            allowMultiple: true,
            typePathInstead: SelectFilesByPath);

        if (files is not null && files.Any())
        {
            // Only the first picked file's directory is remembered, and settings are saved only
            // when it differs from the stored one.
            var dir = Path.GetDirectoryName(files.First());

            if (dir != _settingsService.Current.LastDirectory)
            {
                _settingsService.Current.LastDirectory = dir;
                _settingsService.Save();
            }

            await ProcessInputs(files, InputEvent.Computer);
        }
    }

    private Task OnFileDrop(string[] paths)
    {
        return ProcessInputs(paths, InputEvent.Drop);
    }

    /// <summary>
    /// When preparation yields nothing, telemetry and adding are both skipped, so an empty or fully
    /// rejected selection records no event.
    /// </summary>
    public async Task ProcessInputs(string[] paths, InputEvent @event, bool silent = false)
    {
        IInputViewModel[] inputViewModels = await PrepareInputs(paths, silent);

        if (inputViewModels.Any())
        {
            Track(inputViewModels, @event);
            AddInputs(inputViewModels);
        }
    }

    /// <summary>
    /// Overload for view models that are already built, which skips preparation and its prompts.
    /// </summary>
    public void ProcessInputs(IInputViewModel[] inputs, InputEvent @event)
    {
        if (inputs.Any())
        {
            Track(inputs, @event);
            AddInputs(inputs);
        }
    }

    /// <summary>
    /// The lock makes the existing-path snapshot and AddRange one step for concurrent callers.
    /// Duplicates are dropped by ordinal OriginalPath, both within the batch, where the first
    /// occurrence wins, and against the list. For example, with existing [a] and inputs [b, a, b],
    /// only the first b is added.
    /// </summary>
    public void AddInputs(IInputViewModel[] inputs)
    {
        lock (this)
        {
            var existing = new HashSet<string>(_viewModel.InputSource.Items.Select(x => x.OriginalPath), StringComparer.Ordinal);

            _viewModel.InputSource.AddRange(inputs
                .GroupBy(e => e.OriginalPath)
                .Select(e => e.First())
                .Where(e => !existing.Contains(e.OriginalPath)));
        }
    }

    public async Task<IInputViewModel[]> PrepareInputs(string[] paths, bool silent = false)
    {
        // Snapshot of the listed paths, handed to the factory as a predicate for paths that are
        // already added.
        var alreadyAdded = new HashSet<string>(_viewModel.InputSource.Items.Select(e => e.OriginalPath), StringComparer.Ordinal);

        // Relative paths resolve against the working directory from the program arguments, or else
        // the process's current directory.
        var workingDirectory = _programArgs.WorkingDirectory ?? Directory.GetCurrentDirectory();

        var inaccessibleDirectories = new List<string>();
        var invalidPaths = new List<InvalidInputPathException>();
        // Path rewriting and the file system walk run on a thread-pool thread. The two lists are
        // handed to the factory and read afterwards to build the warnings.
        FileInput[]? inputs = await Task.Run(() =>
        {
            HandleDebugSamples(ref paths);
            HandleWindowsLnkFiles(ref paths);
            return FileInputFactory.CreateFileInputs(
                paths,
                alreadyAdded.Contains,
                workingDirectory,
                recursiveSearch: true,
                inaccessibleDirectories: inaccessibleDirectories,
                invalidPaths: invalidPaths);
        });

        // Report everything that couldn't yield an input up front so the
        // user knows exactly why, even when nothing at all could be added.
        if (FileInputFactory.InvalidPathsMessage(invalidPaths) is { } invalidPathsMessage)
        {
            await _messageBoxService.ShowWarning(invalidPathsMessage);
        }

        if (FileInputFactory.InaccessibleDirectoriesMessage(inaccessibleDirectories, "Valbera") is { } inaccessibleDirectoriesMessage)
        {
            await _messageBoxService.ShowWarning(inaccessibleDirectoriesMessage);
        }

        // A null result gives an empty array, which leaves ProcessInputs with nothing to do.
        if (inputs is null)
        {
            return [];
        }

        // Only the first error input is named in the warning; every error input is then removed
        // below.
        if (inputs?.Where(e => e.FileMatchType is FileTypeDetector.FileMatchType.Error).ToArray() is { Length: > 0 } errorInput)
        {
            await _messageBoxService.ShowWarning("Valbera is unable to access the path " +
                                                 $"\"{await errorInput.First().GetContentPathAsync()}\"." +
                                                 $"{Environment.NewLine}" +
                                                 $"{Environment.NewLine}" +
                                                 $"Ensure that the file is not used by another program and that you are allowed to access it.");
        }

        inputs = inputs.Where(e => e.FileMatchType is not FileTypeDetector.FileMatchType.Error).ToArray();

        // check for files that has a found file type but no extension
        var inputsWithNoExt = (await Task.Run(() => Task.WhenAll(inputs.Select(static async input =>
            (input.FileTypeId is not null && !Path.HasExtension(await input.GetContentPathAsync()), input))))).ToArray();

        // Inputs whose type was detected but whose content path has no extension. Their content
        // paths were awaited in parallel on the thread pool just above.
        var inputsWithNoExtWithMatch = inputsWithNoExt.Where(e => e.Item1)
            .Select(e => e.Item2)
            .ToArray();

        // In silent mode no question is asked and the detected types are kept.
        if (inputsWithNoExtWithMatch is { Length: > 0 } && !silent)
        {
            var firstMatch = inputsWithNoExtWithMatch.First();
            var fileName = FileTypes.GetName(firstMatch.FileTypeId!)
                           // fallback to just showing the extension
                           ?? $".{firstMatch.FileTypeId}";
            var andMoreFiles = "is";

            // For three matches the phrase becomes "and 2 more are"; for one it stays "is".
            if (inputsWithNoExtWithMatch.Length > 1)
            {
                andMoreFiles = $"and {inputsWithNoExtWithMatch.Length - 1} more are";
            }

            // A single answer covers every match; No clears FileTypeId on each, so they are
            // handled as generic files.
            if (await _messageBoxService.ShowYesNo($"The file \"{await firstMatch.GetContentPathAsync()}\" {andMoreFiles} missing an extension. It seems to be a \"{fileName}\". Is that correct? Pressing \"No\" will treat it like a generic file.") == MessageBoxButton.No)
            {
                foreach (var input in inputsWithNoExtWithMatch)
                {
                    input.FileTypeId = null;
                }
            }
        }

        // View models are built concurrently; Task.WhenAll returns them in input order.
        return await Task.Run(() => Task.WhenAll(inputs.Select(FileInputViewModel.FromFileInput)));
    }

    private void HandleWindowsLnkFiles(ref string[] paths)
    {
        WindowsShortcuts.Resolve(paths);
    }

    private static void HandleDebugSamples(ref string[] paths)
    {
        // Each entry is replaced in place with DebugSamples.Resolve's result, so the ref array
        // itself is never reassigned.
        for (var i = 0; i < paths.Length; i++)
        {
            paths[i] = DebugSamples.Resolve(paths[i]);
        }
    }

    private void Track(IInputViewModel[] inputs, InputEvent @event)
    {
        // Sends one files_added event with the input method's description, the semicolon-joined
        // distinct type IDs and the number of files.
        _telemetryService.TrackEvent("files_added", TelemetryCategory.User, properties: new Dictionary<string, string>
        {
            ["method"] = @event.Description()!,
            ["file_types"] = inputs.FileTypeIdsJoined(),
        }, metrics: new Dictionary<string, double>
        {
            ["file_count"] = inputs.Count(),
        });
    }

    /// <summary>
    /// Each access to these properties creates a new command instance.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CreateSelectFilesFromComputerCommand => ReactiveCommand.CreateFromTask(OnSelectFilesFromComputer);

    public ReactiveCommand<IInputViewModel, Unit> CreateRemoveInputCommand => ReactiveCommand.Create<IInputViewModel>(OnRemove);

    public ReactiveCommand<Unit, Unit> CreateRemoveAllInputCommand => ReactiveCommand.Create(OnRemoveAll);

    public ReactiveCommand<string[], Unit> FileDropCommand => ReactiveCommand.CreateFromTask<string[]>(OnFileDrop);

    public Task SelectFilesByPath()
    {
        var vm = new PathInputWindowViewModel();
        return vm.ShowDialog();
    }

    public Task SelectFilesByUrl()
    {
        var vm = new UrlInputWindowViewModel("InputController");
        return vm.ShowDialog();
    }

    public Task DownloadUrls(string urls)
    {
        // Opens the same URL dialog, prefilled with the given URLs.
        var vm = new UrlInputWindowViewModel("InputController", urls);
        return vm.ShowDialog();
    }

    public void Clear() => _viewModel.InputSource.Clear();

    /// <summary>The recommended skills for the types of the listed files, in their groups.</summary>
    public Task<(List<Valbera.Theme.Controls.SuggestionControl.SuggestionGroup> Items, int Total)> GetSuggestions() =>
        new Valbera.ViewModels.Main.Search.RecommendationsController().GetRecommendationsAsync(InputFileTypeIds);

    public void RemoveAllExceptFirst()
    {
        // Removes everything from index 1 to the end, leaving only the first input.
        _viewModel.InputSource.RemoveRange(1, _viewModel.InputSource.Count - 1);
    }

    public void Remove(string[] fileInputs)
    {
        // Matches on exact OriginalPath; given paths that are not in the list are ignored.
        _viewModel.InputSource.RemoveMany(_viewModel.InputSource.Items.Where(e => fileInputs.Contains(e.OriginalPath)));
    }
}
