/*
 * Prices the solution, prepares each distinct skill's resources, and builds one tracked job per
 * solution job, then runs those jobs under a concurrency limit and saves each skill's outputs to
 * paths rendered from a path template. Prepare must complete before Run, JobResults or AbortAll do
 * useful work, because it fills the job list they read. The jobs share one async lock that
 * serialises the file-exists check, the dialog and the save, and one abort flag that stops later
 * outputs from being saved. Subclasses supply the user-facing parts: job creation and update
 * notifications, the replace and consent dialogs, and error reporting.
 */
using System.ComponentModel;
using System.Net;
using Valbera.Core.Exceptions;
using Valbera.Core.PathTemplates;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Properties;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.Integration.Meta;
using Valbera.Integration.Utils;
using Valbera.License.Client;
using Valbera.Utils;
using Polly;
using FileInput = Valbera.Integration.FileInput;

namespace Valbera.Core;

public abstract partial class AbstractRunner
{
    /// <summary>
    /// Bundles a job's view model, its first skill request, its manifest, its progress sink and its
    /// cancellation source; _CreateJob gives the view model the same cancellation source instance,
    /// so cancelling either one cancels the job.
    /// </summary>
    internal class Job
    {
        public JobViewModel ViewModel { get; set; }
        public SkillRequest SkillRequest { get; set; }

        public AbstractSkillManifest Manifest { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }
        public IProgress<int> Progress { get; set; }
    }

    /// <summary>
    /// One skill job node as reported back: its id, its cost, the state it reported (null when it
    /// never reported one) and the outputs it produced, if any.
    /// </summary>
    internal sealed record NodeReport(int NodeId, SkillCost Cost, JobStates? Reported, List<FileOutput> Output = null);

    private readonly Guid _activationId;
    private readonly string _clientName;
    /// <summary>
    /// Created with a count of one, so it works as an async mutex around the save step in
    /// _ProcessSkillOutput across all concurrently running jobs.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    private readonly int _concurrentJobs;
    private readonly ILogger _logger;
    private readonly ICreditService _creditService;
    private readonly IFontResolver _fontResolver;

    /// <summary>
    /// Set by AbortAll and read under the semaphore in _ProcessSkillOutput, so once any job aborts,
    /// no job saves further outputs.
    /// </summary>
    private bool _abortAll = false;
    /// <summary>
    /// Null until Prepare assigns it, in the same order as Solution.Jobs.
    /// </summary>
    private List<Job> _jobs;

    protected readonly Solution Solution;
    private readonly RunModel Model;

    private const string NotCompletedMessage = "Not completed: another step of this job failed.";
    private const string SelectFilesSkillId = "Valbera.Plugin.Core.SelectFiles";

    protected AbstractRunner(Guid activationId,
        string clientName,
        RunModel model,
        Solution solution,
        ILogger logger,
        ICreditService creditService,
        IFontResolver fontResolver)
    {
        Model = model;
        Solution = solution;
        _logger = logger;
        _creditService = creditService;
        _fontResolver = fontResolver;
        _activationId = activationId;
        _clientName = clientName;
        _semaphore = new SemaphoreSlim(1, 1);
        // Uses the strictest limit among all manifests, and 5 when a manifest gives none: limits
        // 3, none and 8 become 3, 5 and 8, so 3 jobs run at once. Min throws on an empty sequence,
        // so the solution must contain at least one job.
        _concurrentJobs = solution.Jobs.Select(e => e.Manifest.GetConcurrentJobs() ?? 5).Min();
    }

    public abstract void CreateJob(JobViewModel model);
    public abstract void UpdateJob(JobViewModel model, PropertyChangedEventArgs args);
    public abstract Task<DialogOption> AskShouldReplaceIfFileExists(FileInfo fileInfo);
    public abstract Task<bool> AskForCloudConsent();
    public abstract Task ReportException(Exception ex, Guid sessionId);
    public abstract Task<string> ReportSkillRequestFailed(Exception ex, SkillRequest request, IProgress<int> progress);

    public Task<List<ParameterValidationError>> ValidateAsync()
    {
        return Solution.ValidateAsync();
    }

    /// <summary>
    /// Progress&lt;int&gt; calls the callback through the synchronization context captured when it
    /// is created; a subclass can override this to deliver progress some other way.
    /// </summary>
    protected virtual IProgress<int> CreateJobProgress(Action<int> report)
    {
        return new Progress<int>(report);
    }

    public async Task<ApiGetSolutionCostResponse> Prepare(IProgress<int> progress, ParameterModel parameterModel,
        CancellationToken ct)
    {
        // The cost check runs first, so a credit or subscription failure stops Prepare before any
        // skill resources are fetched.
        ApiGetSolutionCostResponse costResponse = await _VerifySolutionCost(ct);

        // Grouping by FullId means each distinct skill prepares its resources once, using the
        // first job's manifest, however many jobs share it.
        IGrouping<string, SolutionJob>[] jobsGrouped = Solution.Jobs.GroupBy(e => e.Manifest.FullId).ToArray();

        for (var i = 0; i < jobsGrouped.Length; ++i)
        {
            ct.ThrowIfCancellationRequested();

            AbstractSkill skill = await jobsGrouped[i].First().Manifest.GetSkill(ct, progress);
            await skill.PrepareResources(ct, progress);
        }

        // Task.WhenAll returns results in input order, so _jobs[i] matches Solution.Jobs[i] and
        // was created with job order i.
        Job[] jobs =
            await Task.WhenAll(Solution.Jobs.Select(async (job, i) => await _CreateJob(job, i, Solution.SessionId)));

        _jobs = jobs.ToList();

        return costResponse;
    }

    public IReadOnlyList<JobViewModel> JobResults
    {
        get
        {
            // Before Prepare has run, this returns an empty list rather than null.
            IReadOnlyList<JobViewModel> results = _jobs?.Select(e => e.ViewModel).ToList();
            return results ?? Array.Empty<JobViewModel>();
        }
    }

    public Task Run(CancellationToken ct)
    {
        return _RunManyTasksAsyncWithThrottle(_jobs, _concurrentJobs, ct);
    }

    private async Task _RunManyTasksAsyncWithThrottle(List<Job> jobs, int throttle, CancellationToken ct)
    {
        // Cancelling the run token cancels every job's own source, so a job can be stopped on its
        // own through AbortAll or all at once through this token.
        ct.Register(() => { jobs?.ForEach(job => { job.CancellationTokenSource.Cancel(); }); });

        List<Task> tasks = new List<Task>();

        var numberOfTasks = jobs.Count();

        // A sliding window: once the list of in-flight tasks reaches the throttle, the loop waits
        // for any one to finish and drops it before it starts the next. With a throttle of 3 and 5
        // jobs, jobs 1 to 3 start, job 4 starts when one of them ends, job 5 when the next ends,
        // and WhenAll awaits whatever is left.
        for (var i = 0; i < numberOfTasks; i++)
        {
            Job job = jobs.ElementAt(i);
            tasks.Add(_ExecuteJob(job));
            if (tasks.Count == throttle)
            {
                Task item = await Task.WhenAny(tasks);
                tasks.Remove(item);
            }
        }

        await Task.WhenAll(tasks);
    }

    private static void _CheckOutputFilesExist(AbstractSkillManifest manifestNode, SkillResult skillResult)
    {
        foreach (var file in skillResult.Output ?? Enumerable.Empty<FileOutput>())
        {
            // Outputs whose content path still exists pass; a missing file is classed by its Copy
            // flag.
            if (!MissingFiles.IsGone(file?.ContentPath)) continue;
            // A Copy output points at an input file, so its absence is reported as a missing
            // input, not as a skill fault.
            if (file.Copy)
            {
                throw MissingInputFileException.For(new[] { file.ContentPath });
            }

            throw new SkillException(
                $"{NoOutputException.StepName(manifestNode)} reported an output file that is not there: " +
                $"'{Path.GetFileName(file.ContentPath)}'.");
        }
    }

    private void _AdjustDerivedFrom(SkillRequest skillRequest, SkillResult skillResult, Cardinality cardinality)
    {
        // A null output list leaves nothing to link.
        if (skillResult.Output == null)
        {
            return;
        }

        foreach (FileOutput output in skillResult.Output)
        {
            // DerivedFrom that the skill already set is kept as it is.
            if (output.DerivedFrom != null)
            {
                continue;
            }

            // Both checks run in turn, so if a cardinality is both one-to-any and many-to-any, the
            // many-to-any assignment of all inputs wins; if it is neither, DerivedFrom stays null.
            if (cardinality.IsOneToAny)
            {
                output.DerivedFrom = new[] { skillRequest.Input.First() };
            }

            if (cardinality.IsManyToAny)
            {
                output.DerivedFrom = skillRequest.Input.ToArray();
            }
        }
    }

    /// <summary>
    /// Splits the node reports into the nodes that reported <see cref="JobStates.Completed"/>
    /// and the nodes that never reported a state.
    /// </summary>
    internal static (List<NodeReport> Reported, List<NodeReport> NeverRan) PlanFailureReports(
        IEnumerable<NodeReport> nodesTopFirst)
    {
        List<NodeReport> reported = new();
        List<NodeReport> neverRan = new();
        foreach (NodeReport report in nodesTopFirst)
        {
            // States other than null and Completed go into neither list, and each list keeps the
            // top-first order of its input.
            if (report.Reported == null)
            {
                neverRan.Add(report);
            }
            else if (report.Reported == JobStates.Completed)
            {
                reported.Add(report);
            }
        }

        return (reported, neverRan);
    }

    /// <summary>
    /// Best-effort canonical full path, without disk I/O, so an input path written in a
    /// different but equivalent form still matches (`.`/Windows separators, `..`).
    /// </summary>
    private static string FullPath(string path)
    {
        try
        {
            // GetFullPath resolves a relative path against the current directory; a path it
            // rejects is returned unchanged, so the caller still has a key to compare.
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// The full paths an input is known by: its content path and, if set, its original path.
    /// </summary>
    private static async Task<HashSet<string>> SequenceInputPaths(IEnumerable<FileInput> inputs)
    {
        // Case-insensitive, so two forms of a path that differ only in letter case count as one
        // entry.
        HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in inputs)
        {
            // An input without a content path is skipped as a whole, even when it has an original
            // path.
            if (!input.HasContentPath())
            {
                continue;
            }

            paths.Add(FullPath(await input.GetContentPathAsync()));
            if (!string.IsNullOrEmpty(input.OriginalPath))
            {
                paths.Add(FullPath(input.OriginalPath));
            }
        }

        return paths;
    }

    private async Task<SkillRequest> _ConvertToRequest(SkillRequest lastSkillRequest, SkillResult lastSkillResult,
        AbstractSkillManifest lastManifest)
    {
        // Starts from a clone of the previous request, so everything except Input carries over to
        // the next step unchanged.
        SkillRequest request = lastSkillRequest.Clone();

        // A manifest's own path template takes precedence over the default from resources.
        var pathTemplateRaw = lastManifest.DefaultPathTemplate ?? Resources.DefaultPathTemplate;
        PathTemplate pathTemplate = new PathTemplateParser().Parse(pathTemplateRaw);

        request.Input = (await Task.WhenAll(lastSkillResult.Output.Select(async (output, order) =>
        {
            // An output becomes the next step's input by file path when it has one, otherwise by
            // its in-memory content.
            FileInput fileInput = output.ContentPath != null
                ? new FileInput(output.ContentPath, output.Extension)
                : new FileInput(output.Content, output.Extension);

            // Links the new input back to the output it came from, so later saves can trace it to
            // the original input.
            fileInput.DerivedFrom = [output];

            // The rendered intermediary name is what _GetFilePath prefers over the original and
            // content paths when this chained input is saved later, so the name follows the
            // template of the step that produced it.
            fileInput.IntermediaryFileName = await _GetFilePath(
                new FileOutput[] { output }.GetDerivedFrom(),
                output,
                pathTemplate,
                order,
                lastSkillResult.Model
            );

            return fileInput;
        }))).ToList();

        return request;
    }

    internal static bool ShouldReportSkillFailure(Exception original, Exception mapped)
    {
        // Only the mapped exception decides: anything but an expected, user-actionable failure is
        // reported.
        return !IsExpectedSkillFailure(mapped);
    }

    /// <summary>
    /// Expected, user-actionable outcomes that must not be reported as crashes.
    /// </summary>
    internal static bool IsExpectedSkillFailure(Exception ex)
    {
        return ex is AbstractSkillRunNotOurFaultException or LockedFileException;
    }

    /// <summary>
    /// Deletes the partial output at <paramref name="filePath"/> so a failed command saves
    /// nothing. Best effort: a leftover file is cosmetic and must not mask the real failure.
    /// </summary>
    private static void DeletePartialOutput(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    /// <summary>
    /// A network fetch failure is not a product crash. Map a transient network error to an
    /// <see cref="ExternalDependencyException"/> with a message for the user; any other
    /// error gives null.
    /// </summary>
    public static ExternalDependencyException MapNetworkFailure(Exception ex, CancellationToken jobToken)
    {
        // A non-transient error gives null, so the caller keeps its own handling for it.
        if (!NetworkErrors.IsTransientNetworkError(ex, jobToken)) return null;
        // An exception that is already mapped is returned as it is, so it is never wrapped twice.
        if (ex is ExternalDependencyException already) return already;
        var text = NetworkErrors.NetworkMessageForUser(ex);
        return new ExternalDependencyException(ex, text) { ErrorText = text };
    }

    private async Task<Exception> _MapToUserFriendlyException(Exception ex, SkillRequest request)
    {
        // Checks run from most to least specific: disk full, a file access failure, missing
        // user inputs, blocked component, then the general mapper.
        if (DiskFull.IsDiskFull(ex))
        {
            return DiskFull.ToException(ex);
        }

        FileAccessFailure fileAccess = FileAccessErrors.Find(ex);
        if (fileAccess is not null)
        {
            // The message names the first input's original path; with no inputs, or no original
            // path, that part is null.
            return FileAccessErrors.ToException(ex, "access the file for this skill", request.Input?.FirstOrDefault()?.OriginalPath);
        }

        // Missing user inputs are checked whatever the exception is, so a vanished input file
        // takes precedence over the blocked-component check and the general mapper.
        var missingPaths = MissingFiles.MissingUserInputs(request.Input);

        if (missingPaths.Count > 0)
        {
            return MissingInputFileException.For(missingPaths);
        }

        ExternalDependencyException blockedComponent = BlockedComponentErrors.ToException(ex);
        if (blockedComponent != null)
        {
            return blockedComponent;
        }

        // The path list is built only when the mapper calls the callback, and covers at most 20
        // inputs, giving at most 40 paths once content and original paths are counted.
        return await SkillFailureMapper.MapAsync(ex, async () =>
        {
            List<string> paths = new List<string>();
            foreach (FileInput input in (request.Input ?? Enumerable.Empty<FileInput>()).Take(20))
            {
                paths.Add(await input.GetContentPathAsync());
                if (input.OriginalPath != null)
                {
                    paths.Add(input.OriginalPath);
                }
            }

            return paths;
        });
    }

    internal async Task<Job> _CreateJob(SolutionJob solutionJob, int jobOrder, Guid sessionId)
    {
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        List<FileInput> file;

        // Only a FileInputCollection is accepted; any other input type fails job creation, and
        // with it Prepare.
        if (solutionJob.InputFiles is FileInputCollection collection)
        {
            file = collection.Inputs.ToList();
        }
        else
        {
            throw new Exception("solutionJob.InputFiles has the wrong type.");
        }

        // Model starts as null, and Order is the job's position in the solution.
        SkillRequest skillRequest = new SkillRequest()
        {
            ClientVersion = CoreUtils.GetApplicationVersion().ToString(),
            ActivationId = _activationId,
            SessionId = sessionId,
            Order = jobOrder,
            Input = file,
            Model = null,
            SolutionId = solutionJob.Manifest.FullId,
        };

        // The view model shows the content paths of the inputs; its third value starts as null for
        // input files.
        JobResultFile[] inputFiles = (await Task.WhenAll(file.Select(async e => new JobResultFile(await e.GetContentPathAsync(), e.FileTypeId, null)))).ToArray();

        JobViewModel jobModel = new JobViewModel(jobOrder)
        {
            State = JobStates.None,
            InputFiles = inputFiles,
            OutputFiles = new List<JobResultFile>(),
            CancellationTokenSource = cancellationTokenSource,
            Order = jobOrder,
            SessionId = sessionId,
        };

        // The subclass sees the initial state before the PropertyChanged handler is attached, so
        // any changes made inside CreateJob do not call UpdateJob.
        CreateJob(jobModel);

        jobModel.PropertyChanged += (_, args) => { UpdateJob(jobModel, args); };

        // Each progress report is written to the view model's Progress property.
        IProgress<int> progress = CreateJobProgress(percent => jobModel.Progress = percent);

        // The same cancellation source is also on the view model, which is the one AbortAll
        // cancels.
        return new Job()
        {
            SkillRequest = skillRequest,
            ViewModel = jobModel,
            Manifest = solutionJob.Manifest,
            Progress = progress,
            CancellationTokenSource = cancellationTokenSource
        };
    }

    public void AbortAll()
    {
        // Cancels every job's source first, then sets the flag that _ProcessSkillOutput checks
        // under the semaphore before each save.
        _jobs.ForEach(e => e.ViewModel.CancellationTokenSource.Cancel());
        _abortAll = true;
    }

    private async Task _ProcessSkillOutput(JobViewModel jobModel, SkillResult skillResult, SkillRequest skillRequest)
    {
        // The order value goes up for every output, saved or not, so template numbering stays
        // stable; saved counts only successful writes.
        int order = 0;
        int saved = 0;

        foreach (FileOutput fileOutput in skillResult.Output)
        {
            // The input an output derives from supplies the base name and directory for the target
            // path.
            FileInput fileInput = new FileOutput[] { fileOutput }.GetDerivedFrom();
            FileOutput parentOutput = fileOutput;

            // Final outputs use the run's path template, not the manifest default that
            // _ConvertToRequest uses for intermediate inputs.
            string filePath = await _GetFilePath(fileInput, parentOutput, Model.PathTemplate, order++,
                skillResult.Model);

            // The default is Abort, so the option only becomes Modify or Continue when the
            // conflict check runs.
            DialogOption shouldReplaceIfFileExists = DialogOption.Abort;

            var shouldBreak = false;

            // Serialises the file-existence check/dialog and the save, so two jobs
            // don't overwrite each other's output on the same path.
            await _semaphore.WaitAsync();

            try
            {
                // A job that has already ended, or any abort, skips this output; the loop still
                // runs to the end, and each later output is skipped the same way.
                if (jobModel.State is JobStates.Failed or JobStates.Cancelled or JobStates.Aborted or JobStates.NoOutputProduced ||
                    _abortAll)
                {
                    shouldBreak = true;
                }
                else
                {
                    (filePath, shouldReplaceIfFileExists) =
                        await _ShouldReplaceIfFileExists(filePath, Model.OutputFileNameConflictStrategy);
                }

                if (!shouldBreak)
                {
                    // Modify is the only option that writes a file; Continue skips this output
                    // without any state change.
                    if (shouldReplaceIfFileExists == DialogOption.Modify)
                    {
                        // Source we attempt to read for this output, recorded for the save error.
                        string saveSourcePath = null;
                        try
                        {
                            string directory = new FileInfo(filePath).DirectoryName;
                            Directory.CreateDirectory(directory);

                            // Removes the existing target, which the conflict check has approved
                            // for replacement; a missing file is no error for File.Delete.
                            File.Delete(filePath);

                            // Beside an output in a trigger folder, a hidden empty marker is
                            // created once, for example out/a.pdf gets out/a.pdf.lock.
                            if (_IsTriggerFolder(directory))
                            {
                                string lockPath = filePath + ".lock";
                                if (!File.Exists(lockPath))
                                {
                                    await File.Create(lockPath).DisposeAsync();
                                    File.SetAttributes(lockPath, FileAttributes.Hidden);
                                }
                            }

                            if (!string.IsNullOrEmpty(fileOutput.ContentPath))
                            {
                                // A Copy source that is gone is an input file that vanished;
                                // otherwise it is a temporary output the skill produced.
                                if (MissingFiles.IsGone(fileOutput.ContentPath))
                                {
                                    throw fileOutput.Copy
                                        ? OutputSourceGoneException.Input(fileOutput.ContentPath)
                                        : OutputSourceGoneException.TempOutput(fileOutput.ContentPath);
                                }

                                saveSourcePath = fileOutput.ContentPath;

                                // Retries transient IO errors only: a full disk or a missing file
                                // or folder will not heal on a retry, so those fail at once.
                                bool retryOnTransientIo(IOException e) =>
                                    !e.IsDiskFull() && e is not FileNotFoundException and not DirectoryNotFoundException;

                                // A Copy output is an input file, so it is copied and the source
                                // is kept; other outputs are temporary files and are moved. Each
                                // allows up to 4 attempts, 1 second apart, and removes any partial
                                // target before a retry, because neither File.Copy nor File.Move
                                // overwrites an existing file.
                                if (fileOutput.Copy)
                                {
                                    Policy
                                        .Handle<IOException>(retryOnTransientIo)
                                        .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(1),
                                            (_, _) => DeletePartialOutput(filePath))
                                        .Execute(() => File.Copy(fileOutput.ContentPath, filePath));
                                }
                                else
                                {
                                    Policy
                                        .Handle<IOException>(retryOnTransientIo)
                                        .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(1),
                                            (_, _) => DeletePartialOutput(filePath))
                                        .Execute(() => File.Move(fileOutput.ContentPath, filePath));
                                }
                            }
                            else
                            {
                                // Outputs without a content path are written from their in-memory
                                // bytes.
                                await FileUtils.WriteBytesAsync(filePath, fileOutput.Content);
                            }

                            jobModel.OutputFiles.Add(new(filePath, fileOutput.FileTypeId, fileOutput.Tag));
                            // Adding to the list is not an assignment to the property, so the
                            // update is sent explicitly.
                            UpdateJob(jobModel, new PropertyChangedEventArgs(nameof(JobViewModel.OutputFiles)));
                            saved++;
                        }
                        catch (Exception e) when (DiskFull.IsDiskFull(e))
                        {
                            // Structured terminal state: the job ends as NoOutputProduced with the disk-full error.
                            DeletePartialOutput(filePath);
                            DiscFullException diskFull = DiskFull.ToException(e, filePath);
                            // Progress is null here, and the report is not awaited, so the save
                            // path does not block on it.
                            ReportSkillRequestFailed(diskFull, skillRequest, null).FireAndForget();
                            jobModel.FailedMessage = diskFull.ErrorText;
                            jobModel.Exception = diskFull;
                            jobModel.State = JobStates.NoOutputProduced;
                            // Returning stops all later outputs of this job; the finally block
                            // still releases the semaphore.
                            return;
                        }
                        catch (Exception e)
                        {
                            DeletePartialOutput(filePath);
                            // _FailSave chooses between Failed and NoOutputProduced, depending on
                            // whether the error is recognised.
                            _FailSave(jobModel, e, filePath, saveSourcePath);
                            return;
                        }

                        // Skips the Abort check below, which applies only when the option was not
                        // Modify.
                        continue;
                    }

                    if (shouldReplaceIfFileExists == DialogOption.Abort)
                    {
                        // A declined or cancelled replace dialog aborts this job and, through
                        // AbortAll, every other job.
                        jobModel.State = JobStates.Aborted;
                        AbortAll();
                    }
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        // Files existed and every one declined the replace dialog: Aborted, not NoOutputProduced.
        jobModel.State = saved > 0 ? JobStates.Completed : JobStates.Aborted;
    }

    /// <summary>
    /// Report a save failure as soon as known: a precise message for errors we understand,
    /// the raw exception for ones we don't.
    /// </summary>
    private void _FailSave(JobViewModel jobModel, Exception ex, string filePath, string sourcePath = null)
    {
        // Describe returns null for an error it does not recognise.
        string message = SaveErrors.Describe(ex, filePath, sourcePath);
        if (message == null)
        {
            ReportException(ex, jobModel.SessionId).FireAndForget();
            jobModel.FailedMessage = SkillFailureMessage.For(ex);
            jobModel.Exception = ex;
        }
        else
        {
            _logger?.Warning($"{message} ({ex.GetType().Name}: {ex.Message})");
            jobModel.FailedMessage = message;
            jobModel.Exception = new OutputNotSavedException(message, ex);
        }

        // A recognised error gives NoOutputProduced with a precise message; an unrecognised one is
        // reported and gives Failed.
        jobModel.State = message == null ? JobStates.Failed : JobStates.NoOutputProduced;
    }

    private bool _IsTriggerFolder(string folder)
    {
        // A plain StartsWith prefix test with the default comparison, so the folder text must
        // match a listed trigger folder's case and separators.
        return _triggerFolders.Value.Any(folder.StartsWith);
    }

    /// <summary>
    /// The trigger folder list is loaded once per runner, on first use.
    /// </summary>
    private readonly Lazy<List<string>> _triggerFolders = new Lazy<List<string>>(CoreUtils.GetTriggerFolders);

    private async Task<string> _GetFilePath(
        FileInput fileInput,
        FileOutput fileOutput,
        PathTemplate pathTemplate,
        int order,
        ParameterModel parameterModel)
    {
        // Chained inputs are named by their intermediary name first, then by the original path,
        // then by the content path.
        string inputFile = fileInput.IntermediaryFileName ??
                           fileInput.OriginalPath ?? await fileInput.GetContentPathAsync();

        string outputDirectory = AbstractRunner.GetOutputDirectory(Model.OutputDirectory, inputFile);

        // An explicit file name from the skill skips the template, but still goes into the
        // resolved output directory.
        if (!string.IsNullOrEmpty(fileOutput.FileName))
        {
            return Path.Combine(outputDirectory, fileOutput.FileName);
        }

        // Takes the output's extension, or the input file type's default, without a leading dot:
        // ".pdf" becomes "pdf".
        string? extension = (fileOutput.Extension ?? FileTypes.GetExtension(fileInput.FileTypeId)).TrimStart('.');

        RenderContext renderContext = new RenderContext()
        {
            InputFile = inputFile,
            OutputFile = fileOutput.KeepFileName ? fileOutput.ContentPath : inputFile,
            Extension = extension,
            Order = order,
            ArchivePath = fileOutput.ArchivePath,
            ParameterModel = parameterModel,
            ForceOrder = fileOutput.ForceOrder,
            Tag = fileOutput.Tag ?? fileInput.Tag,
            Title = fileOutput.Title,
        };

        string fileName = await pathTemplate.Render(renderContext);

        // A rooted second argument makes Path.Combine drop the directory, so one leading separator
        // is removed: "/a.pdf" in "/out" gives "/out/a.pdf" instead of "/a.pdf".
        if (fileName[0] == Path.DirectorySeparatorChar)
        {
            fileName = fileName[1..];
        }

        return Path.Combine(outputDirectory, fileName);
    }

    internal static string GetDocumentsFolder()
    {
        // On macOS the home folder is used as the documents folder.
        if (OperatingSystem.IsMacOS())
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    internal static string GetVideosFolder()
    {
        if (OperatingSystem.IsMacOS())
        {
            // On macOS a Videos folder in the home directory is used only if it exists; otherwise
            // this falls back to the standard videos folder.
            string userMovies = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
            if (Directory.Exists(userMovies))
            {
                return userMovies;
            }
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
    }

    public static string GetOutputDirectory(string outputDirectory, string inputFile)
    {
        // Passes the real optical drive check; the internal overload takes the check as a
        // parameter.
        return AbstractRunner.GetOutputDirectory(outputDirectory, inputFile, IsOnOpticalDrive);
    }

    internal static string GetOutputDirectory(string outputDirectory, string inputFile,
        Func<string, bool> isOnOpticalDrive)
    {
        // Placeholders are matched with their angle brackets and case-insensitively, so
        // "<desktop>" selects the desktop.
        bool isSpecialOutputDirectory(string name) =>
            outputDirectory.Equals($"<{name}>", StringComparison.InvariantCultureIgnoreCase);

        // Input on an optical drive: the disc cannot be written back, so use the Music folder.
        if (isSpecialOutputDirectory("Directory") && inputFile != null && isOnOpticalDrive(inputFile))
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        }

        // With no input file, "<Directory>" matches none of these branches and is returned
        // unchanged at the end.
        if (isSpecialOutputDirectory("Directory") && inputFile != null)
        {
            return Path.GetDirectoryName(inputFile);
        }

        if (isSpecialOutputDirectory("Desktop"))
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        if (isSpecialOutputDirectory("Downloads"))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        if (isSpecialOutputDirectory("Documents"))
        {
            return AbstractRunner.GetDocumentsFolder();
        }

        if (isSpecialOutputDirectory("Pictures"))
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        }

        if (isSpecialOutputDirectory("Music"))
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        }

        if (isSpecialOutputDirectory("Videos"))
        {
            return AbstractRunner.GetVideosFolder();
        }

        if (isSpecialOutputDirectory("Usb"))
        {
            // "<Usb>" needs exactly one removable drive, and returns that drive's root name.
            string[] removableDrives = DriveInfo
                .GetDrives()
                .Where(e => e.DriveType == DriveType.Removable)
                .Select(e => e.Name).ToArray();

            if (!removableDrives.Any())
            {
                throw new ValidationException("There is no USB drive connected to this computer.");
            }

            if (removableDrives.Length > 1)
            {
                throw new ValidationException("There are more than one USB drives connected to this computer.");
            }

            return removableDrives.First();
        }

        // Any text that is not one of these placeholders is used as a literal directory.
        return outputDirectory;
    }

    public static bool IsOnOpticalDrive(string path)
    {
        // Resolve the containing drive from the path root only.
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(path));
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.CDRom;
        }
        catch (Exception)
        {
            // Any failure, such as a malformed path or a drive that cannot be queried, counts as
            // not optical.
            return false;
        }
    }

    private async Task<(string filePath, DialogOption shouldReplaceIfFileExists)>
        _ShouldReplaceIfFileExists(
            string filePath, OutputFileNameConflictStrategies conflictStrategy)
    {
        // The renamed, non-conflicting path is worked out up front and used by the Rename and
        // read-only cases.
        var fileInfo = new FileInfo(filePath);
        (String filePath, DialogOption shouldReplaceIfFileExists) result =
            (FileUtils.GetNonConflictingFilePath(filePath), DialogOption.Modify);

        if (fileInfo.Exists)
        {
            // Rename keeps the existing file and saves under the renamed path.
            if (conflictStrategy == OutputFileNameConflictStrategies.Rename)
            {
                return result;
            }

            if (conflictStrategy == OutputFileNameConflictStrategies.ReplaceFilesWithSameName)
            {
                // A read-only target is never overwritten: it falls back to the renamed path.
                return fileInfo.IsReadOnly ? result : (filePath, DialogOption.Modify);
            }

            if (conflictStrategy == OutputFileNameConflictStrategies.DoNotReplace)
            {
                // DoNotReplace keeps the existing file and skips this output.
                return (filePath, DialogOption.Continue);
            }

            // Any other strategy asks the user: Yes or Replace replaces, No skips this output,
            // anything else (a cancelled dialog) aborts.
            return (filePath, await AskShouldReplaceIfFileExists(fileInfo) switch
            {
                DialogOption.Yes or DialogOption.Replace or DialogOption.Modify => DialogOption.Modify,
                DialogOption.No or DialogOption.Continue => DialogOption.Continue,
                _ => DialogOption.Abort
            });
        }
        else
        {
            // With no existing file, the output is saved at the rendered path.
            return (filePath, DialogOption.Modify);
        }
    }

    private Task<ApiGetSolutionCostResponse> _VerifySolutionCost(CancellationToken ct)
    {
        // The four credit and subscription outcomes propagate at once; any other error is retried
        // up to 3 times, waiting 2, 4 and 8 seconds.
        return Policy
            .Handle<Exception>(e => e is not UnlimitedSkillJobCreditLimitException and not NotEnoughCreditsException and not SubscriptionRequiredException and not ConsumptionUnitException)
            .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)))
            .ExecuteAsync(async () =>
            {
                var solutionCosts = await Solution.CalculateSolutionCostAsync(this._activationId, ct);

                // A limit of 0 turns this check off. Otherwise the limit must cover the summed
                // MinCredits of currency id 1: a limit of 10 against MinCredits of 6 and 7, which
                // sum to 13, throws.
                if (solutionCosts.UnlimitedNodeCreditLimit != 0 &&
                    solutionCosts.UnlimitedNodeCreditLimit <
                    solutionCosts.CurrencyCosts.Where(e => e.CreditCurrencyId == 1).Sum(e => e.MinCredits))
                {
                    throw new UnlimitedSkillJobCreditLimitException();
                }

                // Without unlimited access, the first currency cost that requires a subscription
                // stops the run.
                if (!solutionCosts.Unlimited &&
                    solutionCosts.CurrencyCosts?.FirstOrDefault(e => e.RequireSubscription) is { } requireSubscription)
                {
                    throw new SubscriptionRequiredException(requireSubscription);
                }

                if (solutionCosts.CurrencyCosts != null)
                {
                    foreach (var currencyCost in solutionCosts.CurrencyCosts)
                    {
                        // Unlimited access waives only currency id 1; every other currency needs a
                        // balance of at least MaxCredits, so a balance of 50 against a maximum of
                        // 60 throws.
                        if (currencyCost.CreditCurrencyId == 1 && solutionCosts.Unlimited)
                        {
                            continue;
                        }

                        if (currencyCost.CreditBalance < currencyCost.MaxCredits)
                        {
                            throw new NotEnoughCreditsException(currencyCost);
                        }
                    }
                }

                return solutionCosts;
            });
    }

    private async Task<int> _CreateSkillJobNode(Guid sessionId, int index, int depth, string path, string skillId, string pluginId, AbstractSkill skill,
        string solutionId, string pluginVersion, List<FileInput> files, string toFileType, ParameterModel parameterModel, CancellationTokenSource cts)
    {
        // Sorted distinct type ids joined with ';', for example "docx;pdf", so the same mix of
        // inputs always gives the same text.
        string[] fileTypeIds = files.Select(e => e.FileTypeId).Distinct().OrderBy(f => f).ToArray();
        string fileTypeIdsJoined = string.Join(";", fileTypeIds);
        var fileCount = files.Count();
        double fileSize = files.Sum(e => e.GetFileSizeInMb());
        ConsumptionMeasurement? measurement = await files.GetConsumptionMeasurement(parameterModel, skillId, _ => Task.FromResult(skill), cts.Token);
        double multiplier = await skill.GetCreditMultiplier(parameterModel, cts.Token);
        // Retries twice, after 2 and 4 seconds, only on a failed API precondition or a network
        // exception; the node id the credit service returns is the result.
        return await Policy
            .Handle<Exception>(e => e is ApiException { Type: ApiExceptionType.PreconditionFailed } or HttpRequestException or WebException)
            .WaitAndRetryAsync(2, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)))
            .ExecuteAsync(async () =>
            {
                return await this._creditService
                    .CreateSkillJobNodeAsync(
                        this._activationId, sessionId, index, depth, path, skillId, pluginId, solutionId, pluginVersion, fileTypeIdsJoined, toFileType, fileCount, fileSize,
                        measurement?.Units, multiplier,
                        CoreUtils.GetClientName(),
                        CoreUtils.GetApplicationVersion().ToString(),
                        CoreUtils.ClientKey.Value, this.Solution.Recipe.Name?.ToLower(), CoreUtils.IsDebugMode(), cts.Token);
            });
    }

    internal static string IntendedToFileType(AbstractSkillManifest manifest, List<FileInput> files, ParameterModel parameterModel)
    {
        // The distinct input types are passed to the manifest to ask what it produces from them.
        string[] fromTypes = files
            .Select(e => e.FileTypeId)
            .Distinct()
            .ToArray();

        // Trims the produced types, drops blanks and "*" wildcards, then sorts and de-duplicates:
        // " pdf", "*", "docx" and "pdf" become "docx;pdf". If no concrete type is left, the result
        // is null.
        var produceTypes = manifest.GetProduces(fromTypes, parameterModel)
            .Select(e => e?.Trim())
            .Where(e => !string.IsNullOrEmpty(e) && e != "*")
            .Distinct()
            .OrderBy(e => e)
            .ToArray();

        return produceTypes.Length > 0 ? string.Join(";", produceTypes) : null;
    }

    private async Task<SkillCost?> _ReportSkillJobNode(Guid sessionId, int nodeId, int state,
        string failedMessage = null, string failedFile = null, List<FileOutput> files = null,
        long? duration = null)
    {
        SkillCost skillCost;

        // Output extensions are joined the same sorted, distinct way; the value stays null when no
        // files are passed.
        string extensionsJoined = null;
        if (files != null)
        {
            string[] extensions = files
                .Select(e => e.Extension)
                .Distinct()
                .OrderBy(f => f)
                .ToArray();
            extensionsJoined = string.Join(";", extensions);
        }

        try
        {
            (int costInCredits, int? costInFreeTrial) = await this._creditService.ReportSkillJobNodeAsync(
                this._activationId, sessionId, nodeId, state, extensionsJoined, failedMessage, failedFile, duration, CancellationToken.None);
            skillCost = new SkillCost(costInCredits, costInFreeTrial);
        }
        catch (Exception)
        {
            // Reporting must not fail a job that already ran.
            skillCost = await Task.FromResult(SkillCost.Empty());
        }

        return skillCost;
    }
}
