/*
 * Mirrors core job runs on the Jobs screen and turns run failures into dialogs. Each core job
 * becomes a UI row in CreateJob and is registered with JobUpdates. Later property changes are
 * queued through UpdateJob, and JobUpdates is given ScheduleFlush as its callback; Flush then runs
 * on the UI thread after FlushInterval and adds the batched done and finished counts to the view
 * model. Failures go through ReportException or ReportSkillRequestFailed. Typed warnings are shown
 * once per exception type, and the generic concierge dialog is shown once per runner, guarded by a
 * lock that all runners share.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Valbera.API.Exceptions;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Core.Exceptions;
using Valbera.Core.PathTemplates;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.Theme;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Utils;
using Valbera.Viewer;
using Valbera.ViewModels.Input;
using ReactiveUI;
using Splat;
using ILogger = Valbera.Integration.ILogger;

namespace Valbera.ViewModels.Main.Jobs;

public class JobsRunner : AbstractRunner
{
    /// <summary>
    /// Resolves every dependency from Splat's Locator.Current; the null-forgiving operators mean an
    /// unregistered service is passed on as null rather than failing here.
    /// </summary>
    public JobsRunner(JobsViewModel viewModel, Solution solution, ILogger logger) : this(viewModel, solution, logger,
        Locator.Current.GetService<IActivationService>()!, 
        Locator.Current.GetService<IMessageBoxService>()!, 
        Locator.Current.GetService<IPlatformService>()!, 
        Locator.Current.GetService<ICloudConcentService>()!, 
        Locator.Current.GetService<InputController>()!, 
        Locator.Current.GetService<ILicenseService>()!,
        Locator.Current.GetService<IFontResolver>()!)
    {
    }

    /// <summary>
    /// Used as a concurrent set of exception types; the byte value carries no meaning, and
    /// membership alone records that this type's dialog was already shown.
    /// </summary>
    private readonly ConcurrentDictionary<Type, byte> _shownWarningTypes = [];

    /// <summary>
    /// The base call needs a current activation id (CurrentId!.Value) and computes the run model
    /// via GetRunModel before any field here is set, which may create the show folder on disk.
    /// </summary>
    private JobsRunner(JobsViewModel viewModel, Solution solution, ILogger logger, IActivationService activationService,
        IMessageBoxService messageBoxService, IPlatformService platformService,
        ICloudConcentService cloudConcentService,
        InputController inputController,
        ILicenseService licenseService,
        IFontResolver fontResolver) : base(activationService.CurrentId!.Value,
        CoreUtils.GetClientName(),
        GetRunModel(solution), solution, logger, licenseService, fontResolver)
    {
        _viewModel = viewModel;
        _activationService = activationService;
        _messageBoxService = messageBoxService;
        _platformService = platformService;
        _cloudConcentService = cloudConcentService;
        _inputController = inputController;
        _updates = new JobUpdates(ScheduleFlush);
    }

    /// <summary>
    /// Changes arriving while a delay is pending are applied together when it elapses, so the view
    /// model counters update at most about every 100 ms per scheduled flush.
    /// </summary>
    public static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(100);

    private readonly JobsViewModel _viewModel;
    private readonly IActivationService _activationService;
    private readonly IMessageBoxService _messageBoxService;
    private readonly IPlatformService _platformService;
    private readonly ICloudConcentService _cloudConcentService;
    private readonly InputController _inputController;
    private readonly JobUpdates _updates;
    /// <summary>
    /// Set once, under ReportSkillRequestFailedLock, by either ReportException or the default
    /// branch of ReportSkillRequestFailed, so the concierge dialog appears at most once per runner.
    /// </summary>
    private bool _hasShowException;

    /// <summary>
    /// Static, so it serialises concierge dialogs across all runners while the flag stays per
    /// instance. It is held while the dialog is awaited, so a second failure waits for the first
    /// dialog to close and then finds the flag set.
    /// </summary>
    private static readonly SemaphoreSlim ReportSkillRequestFailedLock = new(1, 1);

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to the captured synchronisation context, this calls
    /// the callback at once on the reporting thread.
    /// </summary>
    private sealed class SynchronousProgress : IProgress<int>
    {
        private readonly Action<int> _report;
        public SynchronousProgress(Action<int> report) { _report = report; }
        public void Report(int value) { _report(value); }
    }

    private static RunModel GetRunModel(Solution solution)
    {
        // Show runs ignore the recipe's output settings: they write into ShowFolder.Path, which is
        // created first, use ValidDated naming and always use the default template.
        if (ShowFolder.IsShowRun(solution))
        {
            Directory.CreateDirectory(ShowFolder.Path);
            return new RunModel()
            {
                OutputDirectory = ShowFolder.Path,
                OutputFileNameConflictStrategy = OutputFileNameConflictStrategies.ValidDated,
                PathTemplate = new PathTemplateParser().Parse(Valbera.Core.Properties.Resources.DefaultPathTemplate),
            };
        }
        // A recipe without its own template falls back to the default one; the directory and
        // conflict strategy come from the recipe unchanged.
        var template = solution.Recipe.OutputPathTemplate ?? Valbera.Core.Properties.Resources.DefaultPathTemplate;
        var parsedTemplate = new PathTemplateParser().Parse(template); 
        return new RunModel()
        {
            OutputDirectory = solution.Recipe.OutputDirectory,
            OutputFileNameConflictStrategy = solution.Recipe.OutputFileNameConflictStrategy,
            PathTemplate = parsedTemplate,
        };
    }

    public override void CreateJob(Valbera.Core.JobViewModel model)
    {
        // The row shares the core model's CancellationTokenSource, so AbortCommand cancels the
        // running core job itself.
        var addModel = new JobViewModel()
        {
            ResetCommand = _viewModel.ResetCommand,
            ShowErrorCommand = _viewModel.ShowJobErrorCommand,
            ShowFileCommand = _viewModel.ShowFileCommand,
            ShowNotEnoughCreditsCommand = _viewModel.ShowNotEnoughCreditsCommand,
            ConsumptionCredits = model.ConsumptionCredits,
            InputFiles = model.InputFiles.Select(e => new JobFileViewModel(e.FullPath, e.Tag, e.FileTypeId)
                { IsInput = true, ShowCommand = _viewModel.ShowInputFileCommand }).ToArray(),
            CancellationTokenSource = model.CancellationTokenSource,
            FailedFile = null,
            FailedMessage = null,
            AbortCommand = ReactiveCommand.Create(delegate { model.CancellationTokenSource.Cancel(); }),
            Order = model.Order,
            // Not started yet: abortable, and unfinished, so its first state the runner reports counts it as finished.
            State = JobStates.Normal,
            Progress = model.Progress,
            SessionId = model.SessionId,
        };
        _viewModel.Jobs.Add(addModel);
        _updates.Register(addModel);
        // JobsCount rises immediately, while JobsDone and JobsFinished only change later through
        // Flush.
        _viewModel.JobsCount++;
    }

    public override void UpdateJob(Valbera.Core.JobViewModel model, PropertyChangedEventArgs args)
    {        
        // Only the property name is queued; the counters in the view model are changed by Flush on
        // the UI thread, not here.
        _updates.Add(model, args.PropertyName);
    }

    protected override IProgress<int> CreateJobProgress(Action<int> report) => new SynchronousProgress(report);

    private void ScheduleFlush()
    {
        // The continuation runs synchronously on whichever thread completed the delay and only
        // posts Flush, so all counter changes happen on the UI thread; CancellationToken.None
        // means a scheduled flush cannot be cancelled.
        Task.Delay(FlushInterval).ContinueWith(_ =>
        {
            Dispatcher.UIThread.Post(Flush);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void Flush()
    {
        var result = _updates.Flush();
        // Zero counts are skipped, so unchanged counters raise no notification; for example, three
        // jobs finishing inside one window give NewlyFinished 3 and a single JobsFinished += 3.
        if (result.NewlyDone > 0)
        {
            _viewModel.JobsDone += result.NewlyDone;
        }
        if (result.NewlyFinished > 0)
        {
            _viewModel.JobsFinished += result.NewlyFinished;
        }
    }

    public override async Task<DialogOption> AskShouldReplaceIfFileExists(FileInfo fileInfo)
    {
        var button = await new MessageBoxBuilder(_messageBoxService)
            .Message(fileInfo.FullName + " is about to be replaced. Continue?")
            .AddButton(MessageBoxButtons.YesNoCancel)
            .Icon(new AlertIcon())
            .Show();
        // Yes and No map directly; Cancel or any other result, such as closing the box, becomes
        // DialogOption.None.
        if (button == MessageBoxButton.Yes)
        {
            return DialogOption.Yes;
        }
        if (button == MessageBoxButton.No)
        {
            return DialogOption.No;
        }
        return DialogOption.None;
    }

    public override Task<bool> AskForCloudConsent()
    {
        // The consent prompt is told whether more than one input is loaded.
        return _cloudConcentService.AskForCloudConsent(_inputController.InputCount > 1);
    }

    public override async Task ReportException(Exception ex, Guid sessionId)
    {
        // Disk-full and file-access errors get their own dialogs and end here without being
        // submitted to ErrorReporter; the access check runs only when the disk-full check returns
        // false.
        if (await _messageBoxService.TryShowDiskFull(ex) || await _messageBoxService.TryShowFileAccessError(ex, "run this skill"))
        {
            return;
        }

        // Submitted before taking the lock, so every exception is reported even when the dialog is
        // suppressed.
        ErrorReporter.Report(ex).Submit();
        await ReportSkillRequestFailedLock.WaitAsync();
        try
        {
            if (!_hasShowException)
            {
                _hasShowException = true;
                await _messageBoxService.ShowConciergeOnSkillException(ex, null, sessionId, Solution.Recipe.Name, null);
            }
        }
        finally
        {
            ReportSkillRequestFailedLock.Release();
        }
    }

    private async Task ExecuteOnceAsync(Exception ex, Func<Task> showAction)
    {
        // TryAdd is atomic, so concurrent failures of the same runtime type show one dialog; the
        // type is recorded before showing, so a failed dialog still counts as shown.
        if (_shownWarningTypes.TryAdd(ex.GetType(), 1))
        {
            await showAction();
        }
    }

    /// <summary>
    /// Returns a title only for file-access failures; every other path shows at most a dialog and
    /// returns null.
    /// </summary>
    public override async Task<string?> ReportSkillRequestFailed(Exception ex, SkillRequest request, IProgress<int> progress)
    {
        // File-access errors are converted and handled first, so they take precedence over every
        // switch case below.
        var accessException = FileAccessErrors.ToException(ex, "run this skill");
        if (accessException != null)
        {
            var title = SkillFailureMessage.For(accessException);
            // The once-only key is the converted exception's type, not the original ex's type.
            await ExecuteOnceAsync(accessException, () => _messageBoxService.ShowWarning(title));
            return title;
        }

        // Cases are tested top to bottom and the first matching type wins, so reordering them can
        // change which message a given exception gets.
        switch (ex)
        {
            case InsufficientConversionMinutesException:
                await ExecuteOnceAsync(ex, async () =>
                {
                    var r = await _messageBoxService.ShowYesNo(
                        "Your activation has insufficient remaining conversion credits." + Environment.NewLine + Environment.NewLine + "Purchase additional credits?");
                    if (r == MessageBoxButton.Yes)
                    {
                        // Opens the purchase page with the current activation's email, which may
                        // be null when there is no current activation.
                        _platformService.OpenPurchase(_activationService.Current?.Email);
                    }
                });
                break;

            case InvalidActivationException:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowError("Your activation is invalid."));
                break;

            case MaxHourlyCloudRequestsExceededException:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowError("You have reached your maximal hourly cloud requests for this activation."));
                break;

            case MaxDailyCloudRequestsExceededException:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowError("You have reached your maximal daily cloud requests for this activation."));
                break;

            case MaxMonthlyCloudRequestsExceededException:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowError("You have reached your maximal monthly cloud requests for this activation."));
                break;

            case CorruptedFileException cfex:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowWarning(cfex.ErrorText
                    ?? $"Couldn't read {cfex.File?.FullName ?? "file"}. The file might be damaged or in the wrong format."));
                break;

            case LockedFileException lfex:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowWarning($"Couldn't read {lfex.File?.FullName ?? "file"} because it's locked by another application."));
                break;

            case DiscFullException dfex:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowWarning(dfex.ErrorText
                    ?? "Unable to run skill because there's not enough disk space."));
                break;

            // Fully qualified because both System and Valbera.Integration.Exceptions are imported,
            // and the short name would otherwise be ambiguous.
            case Valbera.Integration.Exceptions.OutOfMemoryException oomex:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowWarning(oomex.ErrorText
                    ?? "Unable to run skill because there's not enough available memory."));
                break;

            case NoPermissionException npex:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowWarning(npex.ErrorText
                    ?? $"Couldn't read {npex.File?.FullName ?? "file"} as permission was denied."));
                break;

            case FileNotFoundException fnfex:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowWarning($"Can't find the path {fnfex.FileName}.{Environment.NewLine}{Environment.NewLine}File might have been moved or renamed."));
                break;

            case MissingInputFileException miex:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowWarning(miex.Message));
                break;

            case AbstractSkillRunNotOurFaultException nufex:
                await ExecuteOnceAsync(ex, () => _messageBoxService.ShowWarning(nufex.Message));
                break;

            default:
                string? filePath = null;
                string? details = null;
                // Only a SkillException supplies a file path and details; other exceptions start
                // with both null.
                if (ex is SkillException sex)
                {
                    filePath = sex.FilePath;
                    details = sex.Details;
                }

                // Falls back to the first input's content path; a request with no inputs leaves
                // filePath null for the dialog.
                if (filePath == null)
                {
                    var input = request.Input.FirstOrDefault();
                    if (input != null)
                    {
                        filePath = await input.GetContentPathAsync();
                    }
                }

                await ReportSkillRequestFailedLock.WaitAsync();
                try
                {
                    if (!_hasShowException)
                    {
                        _hasShowException = true;
                        // Shows the innermost exception together with the file path and details.
                        // Unlike ReportException, this path does not submit the exception to
                        // ErrorReporter.
                        await _messageBoxService.ShowConciergeOnSkillException(ex.GetInnerMostException(), filePath, request.SessionId, Solution.Recipe.Name, details);
                    }
                }
                finally
                {
                    ReportSkillRequestFailedLock.Release();
                }

                break;
        }
        return null;
    }
}
