/*
 * Holds the display state of one job row, plus a bound list of output files. Changing State to
 * InProgress starts or resumes a stopwatch and refreshes RunningTime; any other state pauses it.
 * The shown time is therefore the sum of all InProgress stretches, and UpdateRunningTimes
 * refreshes it in between. On activation, the output source list is bound to OutputFiles on the
 * main thread, and IsAbortable and IsProgressZero are derived from State and Progress. A file's
 * menu offers open, show, open-folder and convert actions, each checking at click time that the
 * file still exists.
 */
namespace Valbera.ViewModels.Main.Jobs;

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using Unit = ReactiveUI.Primitives.RxVoid;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Controls;
using DynamicData;
using Valbera.Core;
using Valbera.Integration;
using Valbera.Platform;
using Valbera.ViewModels.Menu;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

public partial class JobViewModel : ViewModelBase
{
    /// <summary>
    /// File lists longer than this switch to the scrolled view: 3 files give "ScrolledFiles", 2
    /// give "Files".
    /// </summary>
    public const int FilesWithoutScroller = 2;

    /// <summary>
    /// Stopwatch.Start resumes without resetting, so time accumulates across pauses instead of
    /// restarting.
    /// </summary>
    private readonly Stopwatch _stopWatch = new();
    /// <summary>
    /// New files are appended here; the binding made on activation pushes them into OutputFiles on
    /// the main thread scheduler.
    /// </summary>
    public SourceList<JobFileViewModel> OutputFileSource = new();
    /// <summary>
    /// Stays null until the first activation assigns it through Bind.
    /// </summary>
    private ReadOnlyObservableCollection<JobFileViewModel>? _outputFiles;
    private readonly IPlatformService _platformService;

    /// <summary>
    /// Resolves the platform service from Splat's locator instead of taking it as an argument.
    /// </summary>
    public JobViewModel()
        : this(Locator.Current.GetService<IPlatformService>()!)
    { }

    private JobViewModel(IPlatformService platformService)
    {
        _platformService = platformService;
        FileMenuCommand = ReactiveCommand.Create<Control>(OnFileMenu);

        // The IsRunning check keeps a repeated InProgress value from restarting anything; the
        // immediate UpdateRunningTime makes the label current at once.
        this
            .WhenAnyValue(e => e.State)
            .Where(e => e == JobStates.InProgress && !_stopWatch.IsRunning)
            .Subscribe(_ =>
            {
                _stopWatch.Start();
                UpdateRunningTime();
            });

        // Every state other than InProgress pauses the stopwatch, provided it is running.
        this
            .WhenAnyValue(e => e.State)
            .Where(e => e is not JobStates.InProgress && _stopWatch.IsRunning)
            .Subscribe(_ =>
            {
                _stopWatch.Stop();
            });

        // The subscriptions and helpers made here are disposed on deactivation and rebuilt on the
        // next activation.
        this.WhenActivated(disposables =>
        {
            OutputFileSource.Connect()
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Bind(out _outputFiles)
                .Subscribe()
                .DisposeWith(disposables);
            // Bind has just replaced _outputFiles, and the OutputFiles getter raises nothing
            // itself, so the view is told to re-read it.
            this.RaisePropertyChanged(nameof(OutputFiles));

            // Only Normal and InProgress are abortable; Queued and Paused are not.
            _isAbortableHelper = this
                .WhenAnyValue(e => e.State)
                .Select(e => e is JobStates.Normal or JobStates.InProgress)
                .ToProperty(this, e => e.IsAbortable)
                .DisposeWith(disposables);

            // A null Progress compares unequal to 0, so IsProgressZero is false until a value
            // arrives.
            _isProgressZeroHelper = this
                .WhenAnyValue(e => e.Progress)
                .Select(e => e == 0)
                .ToProperty(this, e => e.IsProgressZero)
                .DisposeWith(disposables);
        });
    }

    public bool IsRunning => _stopWatch.IsRunning;

    public void UpdateRunningTime()
    {
        // Formats seconds with one decimal and the current culture's separators: 1500 ms gives
        // "1.5s" in an English culture.
        RunningTime = (_stopWatch.ElapsedMilliseconds / 1000.0).ToString("N1") + "s";
    }

    /// <summary>
    /// Refreshes the elapsed-time label of every running job and returns
    /// how many are running.
    /// </summary>
    public static int UpdateRunningTimes(IReadOnlyList<JobViewModel> jobs)
    {
        var running = 0;
        for (var i = 0; i < jobs.Count; i++)
        {
            var job = jobs[i];
            if (job.IsRunning)
            {
                job.UpdateRunningTime();
                running++;
            }
        }

        return running;
    }

    private void OnFileMenu(Control sender)
    {
        // Without a FileInfo in the control's Tag, no menu is shown.
        if (sender.Tag is not FileInfo fileInfo)
        {
            return;
        }

        // A new flyout and item list are built on every invocation.
        var flyout = new MenuFlyout();
        var items = new List<MenuItemViewModel>();

        var open = new MenuItemViewModel("Open", _ =>
        {
            // Existence is checked when the item is clicked, so a file removed after the menu
            // opened makes the item do nothing.
            if (fileInfo.Exists)
            {
                _platformService.OpenFile(fileInfo.FullName);
            }
        });

        items.Add(open);

        // Show is offered only when the control's DataContext is a JobFileViewModel whose CanShow
        // is true.
        if (sender.DataContext is JobFileViewModel { CanShow: true } file)
        {
            items.Add(new MenuItemViewModel("Show", _ =>
            {
                if (fileInfo.Exists)
                {
                    file.ShowCommand.Execute(file).Subscribe();
                }
            }));
        }

        var openFolder = new MenuItemViewModel("Open Folder", _ =>
        {
            if (fileInfo.Exists)
            {
                _platformService.OpenFolderWithFileSelected(fileInfo.FullName);
            }
        });

        items.Add(openFolder);

        var convert = new MenuItemViewModel("Convert with Valbera", _ =>
        {
            if (fileInfo.Exists)
            {
                // Runs ResetCommand with a one-element array holding the file's full path.
                ResetCommand!.Execute(new [] { fileInfo.FullName }).Subscribe();
            }
        });

        items.Add(convert);

        flyout.ItemsSource = items;
        flyout.Placement = PlacementMode.Bottom;
        flyout.ShowAt(sender);
    }

    [AllowNull]
    public CancellationTokenSource CancellationTokenSource { get; set; }

    [AllowNull]
    public JobFileViewModel[]? InputFiles { get; set; }
    /// <summary>
    /// A null InputFiles gives -1 and so "Files"; 3 input files give "ScrolledFiles".
    /// </summary>
    public string InputView => (this.InputFiles?.Length ?? -1) > FilesWithoutScroller ? "ScrolledFiles" : "Files";

    /// <summary>
    /// A Label display type wins regardless of file count; otherwise the count comes from
    /// OutputFileSource, not the bound collection.
    /// </summary>
    public string OutputView
    {
        get
        {
            if (OutputDisplayType == OutputDisplayTypes.Label)
            {
                return "Label";
            }

            return OutputFileSource.Count > FilesWithoutScroller ? "ScrolledFiles" : "Files";
        }
    }

    /// <summary>
    /// OutputView has no notification of its own when files are added, so code appending to
    /// OutputFileSource calls this afterwards.
    /// </summary>
    public void OnOutputFilesChanged()
    {
        this.RaisePropertyChanged(nameof(OutputView));
    }

    public ReadOnlyObservableCollection<JobFileViewModel>? OutputFiles => _outputFiles;

    public ReactiveCommand<Control, Unit>? FileMenuCommand { get; set; }
    public ReactiveCommand<object, Unit>? ResetCommand { get; set; }
    public ReactiveCommand<Unit, Unit>? AbortCommand { get; set; }
    [AllowNull]
    public ReactiveCommand<JobViewModel, Unit> ShowErrorCommand { get; set; }
    [AllowNull]
    public ReactiveCommand<JobFileViewModel, Unit> ShowFileCommand { get; set; }
    [AllowNull]
    public ReactiveCommand<JobViewModel, Unit> ShowNotEnoughCreditsCommand { get; set; }
    /// <summary>
    /// Plain auto-properties like this one, FailedFile, SolutionId and Exception raise no change
    /// notification when set.
    /// </summary>
    [AllowNull]
    public string FailedMessage { get; set; }
    [AllowNull]
    public string FailedFile { get; set; }
    public Guid SessionId { get; set; }

    private int _consumptionCredits;
    public int ConsumptionCredits
    {
        get => _consumptionCredits;
        // HasConsumptionCredits derives from this value, so it is raised alongside it only when
        // the value actually changes.
        set
        {
            if (_consumptionCredits == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _consumptionCredits, value);
            this.RaisePropertyChanged(nameof(HasConsumptionCredits));
        }
    }

    /// <summary>
    /// Any nonzero value counts, negative values included.
    /// </summary>
    public bool HasConsumptionCredits => _consumptionCredits != 0;

    [AllowNull]
    public string SolutionId { get; set; }
    [AllowNull]
    public Exception Exception { get; set; }

    [Reactive]
    [AllowNull]
    public partial string RunningTime { get; set; }

    /// <summary>
    /// The key under which JobUpdates registers and finds this row; changing it after registration
    /// leaves the row under its old key.
    /// </summary>
    public int Order { get; set; }

    [Reactive]
    [AllowNull]
    public partial JobStates State { get; set; }

    [Reactive]
    [AllowNull]
    public partial string Step { get; set; }

    [Reactive]
    public partial int? Progress { get; set; }

    [ObservableAsProperty]
    public partial bool IsProgressZero { get; }

    [ObservableAsProperty]
    public partial bool IsAbortable { get; }

    [Reactive]
    [AllowNull]
    public partial string OutputLabel { get; set; }

    private OutputDisplayTypes _outputDisplayType;
    public OutputDisplayTypes OutputDisplayType
    {
        get => _outputDisplayType;
        // Changing the display type can switch OutputView between "Label" and a file view, so
        // OutputView is raised too.
        set
        {
            if (_outputDisplayType == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _outputDisplayType, value);
            this.RaisePropertyChanged(nameof(OutputView));
        }
    }
}
