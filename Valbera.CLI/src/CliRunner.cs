using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valbera.CLI.Progress;
using Valbera.Core;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.License.Client;

namespace Valbera.CLI;

/// <summary>
/// The CLI's composition of the shared Core/Integration pipeline. The CLI supplies
/// its flags and console progress bars through the abstract hooks, while the
/// executor, pipeline and job engine are the shared ones.
/// </summary>
public class CliRunner : AbstractRunner
{
    private readonly CliArguments _arguments;

    private ProgressBarManager _progressBarManager;

    /// <summary>
    /// This is indexed by job Order, so orders must lie in the range 0 to jobCount minus 1.
    /// </summary>
    private ProgressBarManager.ProgressBar[] _jobsProgressBars;

    public List<CliJobResult> Results = new();

    private readonly object _resultsLock = new();

    /// <summary>
    /// This holds the orders already reported, guarded by its own lock and not by the results lock.
    /// </summary>
    private readonly HashSet<int> _reported = new();

    public CliRunner(Guid activationId, string clientName, RunModel model,
        Solution solution, CliArguments arguments, ILogger logger,
        ILicenseService licenseService, IFontResolver fontResolver)
        : base(activationId, clientName, model, solution, logger, licenseService, fontResolver)
    {
        _arguments = arguments;
    }

    /// <summary>
    /// The bars and the array must be set before the base Run starts, because UpdateJob reads them
    /// from job callbacks.
    /// </summary>
    public Task Run(ProgressBarManager progressBarManager, int jobCount, CancellationToken ct = default)
    {
        UseProgressBars(progressBarManager, jobCount);
        return Run(ct);
    }

    /// <summary>
    /// The manager that spawns a bar for each job as it starts, for the jobs' orders 0 to jobCount minus 1.
    /// </summary>
    internal void UseProgressBars(ProgressBarManager progressBarManager, int jobCount)
    {
        _progressBarManager = progressBarManager;
        _jobsProgressBars = new ProgressBarManager.ProgressBar[jobCount];
    }

    /// <summary>
    /// Per-job result lines, for a caller that has no progress-bar terminal to read
    /// them from. A JSON caller gets none.
    /// </summary>
    private bool PlainJobLines =>
        _arguments.LogLevel <= LogLevel.information
        && !_arguments.Json
        && !_arguments.ProgressJson
        && (_arguments.HideProgressBars || CliConsole.IsOutputRedirected);

    private void ReportFinished(JobViewModel model)
    {
        // A job still unassigned when the run ends did not finish; reporting it
        // would add a line even on a run that succeeded.
        if (model.State == JobStates.Unassigned)
        {
            return;
        }

        // A job can reach here more than once; each order is reported only once.
        lock (_reported)
        {
            if (!_reported.Add(model.Order))
            {
                return;
            }
        }

        // Full paths go to the event stream, while the plain lines below use bare names.
        var inputs = model.InputFiles.Select(e => e.FileInfo.FullName).ToList();
        var state = CliJobDocument.StateOf(model.State);
        var outputs = model.OutputFiles.Select(e => e.FileInfo.FullName).ToList();
        // Only a "failed" state carries a message here. A cancelled job reports null, unlike its
        // entry in the JSON document.
        var failed = state == CliJobDocument.StateFailed
            ? model.FailedMessage ?? model.Exception?.Message
            : null;
        ProgressEvents.Job(model.Order, inputs, state, null, outputs, failed);

        if (!PlainJobLines)
        {
            return;
        }

        // Plain lines are meant for a person reading redirected output, so only file names are
        // shown.
        var names = string.Join(", ", model.InputFiles.Select(e => e.FileInfo.Name));
        if (model.State == JobStates.Done)
        {
            AlertHelpers.ShowInfo(model.OutputDisplayType == OutputDisplayTypes.Message
                ? $"{names}: {model.OutputLabel}"
                : $"{names} -> {string.Join(", ", outputs)}");
        }
        else if (model.State == JobStates.Skipped)
        {
            AlertHelpers.ShowInfo($"{names}: skipped");
        }
        else
        {
            // Every state other than done or skipped is printed as failed here, cancelled
            // included.
            AlertHelpers.ShowError($"{names}: failed" + (string.IsNullOrEmpty(model.FailedMessage) ? "" : $" ({model.FailedMessage})"));
        }
    }

    public override void CreateJob(JobViewModel model)
    {
        var job = new CliJobResult()
        {
            Order = model.Order,
            InputFiles = new List<string>(model.InputFiles.Select(e => e.FileInfo.FullName))
        };

        lock (_resultsLock)
        {
            Results.Add(job);
        }
    }

    /// <summary>
    /// This can run on several job threads at once, so every write to a result happens under the
    /// results lock.
    /// </summary>
    public override void UpdateJob(JobViewModel model, PropertyChangedEventArgs args)
    {
        // Must be bound while the list is locked: a read outside the lock raced
        // CreateJob's add and could miss a job still being created.
        CliJobResult job;
        lock (_resultsLock)
        {
            job = Results.FirstOrDefault(j => j.Order == model.Order);
        }

        if (job == null)
        {
            return;
        }

        switch (args.PropertyName)
        {
            case "State":
                // The state is stored before the bar is updated, so SetJobs sees the final state
                // even if the bar call throws.
                lock (_resultsLock)
                {
                    job.State = model.State;
                }

                if (model.State == JobStates.InProgress)
                {
                    // A bar is created only when the job starts running. The branches below use
                    // the bar for this order.
                    _jobsProgressBars[model.Order] =
                        _progressBarManager.Spawn(model.InputFiles.Select(e => e.FileInfo.Name).ToArray());
                    ProgressEvents.Job(model.Order, model.InputFiles.Select(e => e.FileInfo.FullName), "inProgress", 0);
                }
                else if (model.State is not (JobStates.Waiting or JobStates.InProgress or JobStates.Pending))
                {
                    // Anything that is no longer waiting or running has finished.
                    if (model.State == JobStates.Done)
                    {
                        // A message-type job shows its label rather than file names, matching the
                        // plain line in ReportFinished.
                        if (model.OutputDisplayType == OutputDisplayTypes.Message)
                        {
                            _jobsProgressBars[model.Order].Success(model.OutputLabel);
                        }
                        else
                        {
                            _jobsProgressBars[model.Order].Success(model.OutputFiles.Select(e => e.FileInfo.Name).ToArray());
                        }
                    }
                    else
                    {
                        // Anything that is not done is a job that did not happen.
                        _jobsProgressBars[model.Order]?.Failed(model.FailedMessage);
                    }

                    // The message is copied once the job has finished, so the document holds the
                    // final message, not an earlier one.
                    lock (_resultsLock)
                    {
                        job.FailedMessage = model.FailedMessage;
                    }
                    // ReportFinished itself skips unassigned jobs and orders it has already
                    // reported.
                    ReportFinished(model);
                }
                break;
            case "OutputFiles":
                lock (_resultsLock)
                {
                    // The model's list only grows, so skipping the count already copied appends
                    // just the new files and never adds a duplicate.
                    job.OutputFiles.AddRange(model.OutputFiles
                        .Skip(job.OutputFiles.Count)
                        .Select(e => e.FileInfo.FullName));
                }
                break;
            case "Progress":
                // Progress goes to both the console bar and the JSON event stream, with the same
                // value.
                _jobsProgressBars[model.Order].Report(model.Progress);
                ProgressEvents.Job(model.Order, model.InputFiles.Select(e => e.FileInfo.FullName), "inProgress", model.Progress);
                break;
            case "Exception":
                lock (_resultsLock)
                {
                    job.Exception = model.Exception;
                }
                break;
            case "Step":
                lock (_resultsLock)
                {
                    job.Step = model.Step;
                }
                break;
            case "OutputLabel":
                lock (_resultsLock)
                {
                    job.OutputLabel = model.OutputLabel;
                }
                break;
            case "OutputDisplayType":
                lock (_resultsLock)
                {
                    job.OutputDisplayType = model.OutputDisplayType;
                }
                break;
        }
    }

    /// <summary>
    /// Being non-interactive, the CLI has no prompt here, so it always overwrites.
    /// </summary>
    public override Task<DialogOption> AskShouldReplaceIfFileExists(FileInfo fileInfo)
    {
        // An existing output file is replaced without asking.
        return Task.FromResult(DialogOption.Replace);
    }

    public override Task<bool> AskForCloudConsent()
    {
        if (_arguments.CloudPolicy == CloudPolicy.Disallowed)
        {
            // With cloud steps disallowed, this throws instead of returning false, ending the job
            // with a cloud-disallowed outcome.
            throw JobOutcome.CloudDisallowed();
        }
        // Any other policy counts as consent already given on the command line.
        return Task.FromResult(true);
    }

    /// <summary>
    /// The error is submitted before it is shown, so it is still reported if showing it throws.
    /// </summary>
    public override Task ReportException(Exception ex, Guid sessionId)
    {
        // The error is reported before it is shown to the user.
        ErrorReporter.Report(ex).Submit();

        AlertHelpers.ShowException(ex, _arguments);
        return Task.CompletedTask;
    }

    public override async Task<string> ReportSkillRequestFailed(Exception ex, SkillRequest request, IProgress<int> progress)
    {
        AlertHelpers.ShowException(ex, _arguments);
        // A null result means no replacement answer for the failed request.
        return await Task.FromResult((string)null);
    }
}
