/*
 * Records a pipeline run's start and end as "run_started" and "run_completed" events through the
 * telemetry service. For non-preview runs it also keeps per-user counters in the optional settings
 * service. Start must come first: Complete does nothing before a Start, and only the first
 * Complete after each Start is reported. The static Classify, Summarise and ErrorCode turn a
 * caught exception or a list of job states into an outcome string and an error code.
 * TelemetryQueue keeps event JSON one per line in a file, or in memory when the file can't be
 * opened, and caps how many it holds. A one-shot timer runs FlushAsync, which hands batches to the
 * send delegate and deletes the lines once they are accepted.
 */
using Valbera.Core.Exceptions;
using Valbera.Core.Plugins;
using Valbera.Core.Settings;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.Utils;
using System.Diagnostics;
using System.Text;

namespace Valbera.Core.Telemetry
{
    /// <summary>
    /// Records the start and the completion of one pipeline run as telemetry events.
    /// </summary>
    public sealed class RunTracker
    {
        private readonly ITelemetryService _telemetry;
        private readonly ISettingsService _settings;
        private readonly Stopwatch _stopwatch = new();

        /// <summary>
        /// 0 or 1, held as an int so Interlocked can swap it; Complete sets it to 1 and Start puts
        /// it back to 0.
        /// </summary>
        private int _completed;
        /// <summary>
        /// Arguments from the last Start, kept so the completion event can repeat them.
        /// </summary>
        private string _skill;
        private string _fileTypes;
        private int _fileCount;
        private bool _isPreview;

        /// <summary>Identifies this run on its start and completion events.</summary>
        public Guid RunId { get; private set; } = Guid.Empty;

        /// <summary>
        /// With no settings service, no run counters are kept and no person properties are attached
        /// to either event.
        /// </summary>
        public RunTracker(ITelemetryService telemetry, ISettingsService settings = null)
        {
            _telemetry = telemetry;
            _settings  = settings;
        }

        /// <summary>
        /// RunId stays set after Complete, so a finished tracker still counts as started.
        /// </summary>
        public bool IsStarted => RunId != Guid.Empty;

        /// <summary>
        /// A volatile read, so this thread sees a flag that another thread set with Interlocked.
        /// </summary>
        public bool IsCompleted => Volatile.Read(ref _completed) == 1;

        /// <summary>
        /// Starts a new run and tracks run_started.
        /// </summary>
        public void Start(string skill, string fileTypes, int fileCount, bool isPreview,
                          IDictionary<string, string> extraProperties = null,
                          IDictionary<string, double> extraMetrics = null)
        {
            RunId = Guid.NewGuid();
            // Clearing the flag lets a tracker that was reused for a new run complete again.
            Interlocked.Exchange(ref _completed, 0);
            _skill     = skill;
            _fileTypes = fileTypes;
            _fileCount = fileCount;
            _isPreview = isPreview;
            _stopwatch.Restart();

            var properties = new Dictionary<string, string>
            {
                ["run_id"]     = RunId.ToString(),
                ["skill"]      = skill,
                ["file_types"] = fileTypes,
                ["is_preview"] = isPreview ? "true" : "false"
            };
            // Extras are copied over the defaults, so an extra "skill" key replaces the value
            // passed as skill.
            if (extraProperties != null)
                foreach (var kv in extraProperties)
                    properties[kv.Key] = kv.Value;

            var metrics = new Dictionary<string, double> { ["file_count"] = fileCount };
            if (extraMetrics != null)
                foreach (var kv in extraMetrics)
                    metrics[kv.Key] = kv.Value;

            // Preview runs neither raise RunCount nor send person properties. The counter is saved
            // before the event is tracked, so a failed send doesn't undo it.
            var (set, setOnce) = isPreview ? (null, null) : CountRun(skill, fileTypes);

            // Any exception from the telemetry service is swallowed here, so Start never fails
            // because of telemetry.
            Safe(() => _telemetry.TrackEvent("run_started", TelemetryCategory.Usage,
                new TrackEventData { Properties = properties, Metrics = metrics, PersonSet = set, PersonSetOnce = setOnce }));
        }

        /// <summary>
        /// Complete the run from the exception the pipeline caught.
        /// </summary>
        public void CompleteWith(Exception ex, bool cancellationRequested = false, string skillId = null)
        {
            // No job summary exists on this path, so job_count, succeeded_count and failed_count
            // are all sent as 0.
            var (outcome, error) = Classify(ex, cancellationRequested);
            Complete(outcome, error, null, skillId);
        }

        /// <summary>
        /// Aggregate the per-job states the pipeline returns.
        /// </summary>
        public void CompleteWithJobs(IEnumerable<(JobStates State, Exception Error)> jobs, bool cancellationRequested = false, string skillId = null)
        {
            var summary = Summarise(jobs, cancellationRequested);
            Complete(summary.Outcome, summary.Error, summary, skillId);
        }

        public void Complete(string outcome, string errorKind = null, JobSummary summary = null, string skillId = null)
        {
            // The exchange is atomic, so when two threads call Complete at once, only the one that
            // finds 0 sends the event.
            if (!IsStarted || Interlocked.Exchange(ref _completed, 1) == 1) return;
            _stopwatch.Stop();

            var properties = new Dictionary<string, string>
            {
                ["run_id"]     = RunId.ToString(),
                ["outcome"]    = outcome,
                ["skill"]      = _skill,
                ["file_types"] = _fileTypes,
                ["is_preview"] = _isPreview ? "true" : "false"
            };
            // Empty or null values are left out, not sent as empty properties.
            if (!string.IsNullOrEmpty(errorKind))  properties["error"]    = errorKind;
            if (!string.IsNullOrEmpty(skillId)) properties["skill_id"] = skillId;

            var metrics = new Dictionary<string, double>
            {
                ["duration_ms"]     = Math.Round(_stopwatch.Elapsed.TotalMilliseconds),
                ["file_count"]      = _fileCount,
                ["job_count"]       = summary?.JobCount ?? 0,
                ["succeeded_count"] = summary?.SucceededCount ?? 0,
                ["failed_count"]    = summary?.FailedCount ?? 0
            };

            // Only non-preview runs that ended succeeded or partial may record a first success,
            // and CountFirstSuccess returns null once one is stored.
            var setOnce = !_isPreview && (outcome == Outcome.Succeeded || outcome == Outcome.Partial) ? CountFirstSuccess() : null;

            Safe(() => _telemetry.TrackEvent("run_completed", TelemetryCategory.Usage,
                new TrackEventData { Properties = properties, Metrics = metrics, PersonSetOnce = setOnce }));
        }

        /// <summary>
        /// Raises and saves RunCount, then returns runs_count for the "set" properties. The
        /// first-run details are added only when the count has just become 1. On any exception it
        /// returns (null, null). If Save throws, the in-memory count stays raised.
        /// </summary>
        private (IDictionary<string, object> set, IDictionary<string, object> setOnce) CountRun(string skill, string fileTypes)
        {
            try
            {
                var settings = _settings?.Current;
                if (settings == null) return (null, null);

                settings.RunCount++;
                _settings.Save();

                var set = new Dictionary<string, object> { ["runs_count"] = settings.RunCount };
                // When the count goes from 4 to 5, this returns ({runs_count: 5}, null); only the
                // change from 0 to 1 reaches the first-run block.
                if (settings.RunCount != 1) return (set, null);

                return (set, new Dictionary<string, object>
                {
                    ["first_run_at"]      = Now(),
                    ["first_skill"]       = skill,
                    ["first_file_type"]   = FirstFileType(fileTypes),
                    ["first_run_version"] = CoreUtils.GetApplicationVersion()?.ToString()
                });
            }
            catch { return (null, null); }
        }

        /// <summary>
        /// Stores FirstSuccessAt once and returns the first-success details as set-once properties.
        /// Later calls return null, and so does any exception.
        /// </summary>
        private IDictionary<string, object> CountFirstSuccess()
        {
            try
            {
                var settings = _settings?.Current;
                // Once FirstSuccessAt has been saved, every later success returns null here.
                if (settings == null || settings.FirstSuccessAt != null) return null;

                settings.FirstSuccessAt = DateTime.UtcNow;
                _settings.Save();

                // With RunCount 3, runs_before_success is 2. Math.Max keeps it at 0 when RunCount
                // is 0.
                return new Dictionary<string, object>
                {
                    ["first_success_at"]       = Now(),
                    ["first_success_skill"]    = _skill,
                    ["first_success_file_type"] = FirstFileType(_fileTypes),
                    ["runs_before_success"]    = Math.Max(0, settings.RunCount - 1)
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Round-trip "o" format with invariant culture, so the UTC timestamp doesn't depend on the
        /// machine's locale.
        /// </summary>
        private static string Now() => DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>"pdf;docx;" → "pdf". Null when no file type is given.</summary>
        internal static string FirstFileType(string fileTypes)
        {
            if (fileTypes == null) return null;
            // Entries that are empty after trimming are dropped, so " ;docx" gives "docx" and ""
            // or ";;" gives null through FirstOrDefault.
            var first = fileTypes.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                 .FirstOrDefault();
            return first;
        }

        private static void Safe(Action track)
        {
            try { track(); } catch { /* Telemetry never throws into the pipeline. */ }
        }

        /// <summary>
        /// Done jobs and jobs that needed no conversion count as succeeded;
        /// workflow, failover and insufficient-credit failures count as failed;
        /// aborted jobs mark the run as cancelled.
        /// Exposed so the aggregation is testable without constructing RunTracker.
        /// </summary>
        public static JobSummary Summarise(IEnumerable<(JobStates State, Exception Error)> jobs, bool cancellationRequested = false)
        {
            // A null sequence counts as no jobs. ToList enumerates the input once. States outside
            // the three groups below count in JobCount only.
            var list      = (jobs ?? Enumerable.Empty<(JobStates State, Exception Error)>()).ToList();
            var succeeded = list.Count(j => j.State == JobStates.Done
                                         || j.State == JobStates.ConversionNotRequired);
            var failures  = list.Where(j => j.State == JobStates.Failed
                                         || j.State == JobStates.FailoverFailed
                                         || j.State == JobStates.InsufficientCredits).ToList();
            var aborted   = list.Count(j => j.State == JobStates.Aborted);

            // With no failures, a requested cancellation changes the outcome only when nothing
            // succeeded, so 3 Done jobs with cancellation requested still give succeeded.
            string outcome;
            // Failures decide first: any success makes the run partial, only credit failures make
            // it blocked, otherwise failed. With 2 succeeded and 1 Failed the outcome is
            // partial.
            if (failures.Count > 0)
                outcome = succeeded > 0 ? Outcome.Partial
                        : failures.All(j => j.State == JobStates.InsufficientCredits) ? Outcome.Blocked
                        : Outcome.Failed;
            else if (aborted > 0 || (cancellationRequested && succeeded == 0))
                outcome = Outcome.Cancelled;
            else if (list.Count == 0)
                outcome = Outcome.Failed;
            else
                outcome = Outcome.Succeeded;

            // Only the first failed job sets the code. If that job has no exception, ErrorCode
            // returns null and the code becomes "unknown". The "no_jobs" branch is reached only
            // through the empty-list case.
            string error = null;
            if (failures.Count > 0)
                error = failures[0].State == JobStates.InsufficientCredits
                        ? "not_enough_credits"
                        : ErrorCode(failures[0].Error) ?? "unknown";
            else if (outcome == Outcome.Cancelled) error = "cancelled";
            else if (outcome == Outcome.Failed)    error = "no_jobs";

            return new JobSummary
            {
                Outcome = outcome, Error = error,
                JobCount = list.Count, SucceededCount = succeeded, FailedCount = failures.Count
            };
        }

        /// <summary>
        /// Maps the exception the pipeline caught to an outcome and an error code.
        /// Exposed so the classification is testable.
        /// </summary>
        public static (string Outcome, string Error) Classify(Exception ex, bool cancellationRequested = false)
        {
            // A null exception is reported as a failure, not taken to mean the run succeeded.
            if (ex == null) return (Outcome.Failed, "unknown");

            // NotEnoughCreditsException gives blocked with "not_enough_credits". Codes not listed
            // here, such as "subscription_required" or "network", give failed.
            var code = ErrorCode(ex, cancellationRequested);
            return code switch
            {
                "cancelled" or "cloud_consent_declined"
                    => (Outcome.Cancelled, code),
                "not_enough_credits" or "unlimited_skill_credit_limit"
                or "more_than_one_not_allowed" or "validation" or "file_validation"
                    => (Outcome.Blocked, code),
                _   => (Outcome.Failed, code)
            };
        }

        /// <summary>
        /// Maps an exception to a short code. The checks run in order, and the first one that
        /// matches decides; when none match, the type name is used.
        /// </summary>
        public static string ErrorCode(Exception ex, bool cancellationRequested = false)
        {
            if (ex == null) return null;

            // An aggregate of a single exception is classified by that exception.
            if (ex is AggregateException aggregate && aggregate.InnerExceptions is { Count: 1 })
                return ErrorCode(aggregate.InnerExceptions[0], cancellationRequested);

            // Arms are tried top to bottom, so an exception that matches more than one type
            // pattern gets the earlier code.
            var code = ex switch
            {
                NotEnoughCreditsException               => "not_enough_credits",
                SubscriptionRequiredException           => "subscription_required",
                UnlimitedSkillJobCreditLimitException   => "unlimited_skill_credit_limit",
                NotAllowedToConvertMoreThanOneException => "more_than_one_not_allowed",
                CloudConcentException                   => "cloud_consent_declined",
                FileValidationException                 => "file_validation",
                ValidationException                     => "validation",
                BlueprintException                      => "no_alternatives",
                MissingInputFileException               => "missing_input_file",
                OutputNotSavedException                 => "output_not_saved",
                LockedFileException                     => "locked_file",
                _ => null
            };
            if (code != null) return code;

            // With cancellation requested, cancel exceptions become "cancelled" before the network
            // check runs. Without it, one that the network helper matches is reported as
            // "network".
            if (cancellationRequested && ex is OperationCanceledException or AbortedException)
                return "cancelled";

            bool isNetwork;
            // A helper that throws counts as no match, so classifying an error never throws.
            try { isNetwork = NetworkErrors.IsTransientNetworkError(ex); }
            catch { isNetwork = false; }
            if (isNetwork) return "network";

            if (ex is OperationCanceledException or AbortedException)
                return "cancelled";

            bool isDiskFull;
            try { isDiskFull = DiskFull.IsDiskFull(ex); }
            catch { isDiskFull = false; }
            if (isDiskFull) return "disk_full";

            // For example, an InvalidOperationException is reported as
            // "InvalidOperationException".
            return ex.GetType().Name;
        }

        /// <summary>Per-job aggregation of a set of pipeline results.</summary>
        public sealed class JobSummary
        {
            public string Outcome { get; init; }
            public string Error { get; init; }
            public int JobCount { get; init; }
            public int SucceededCount { get; init; }
            public int FailedCount { get; init; }
        }

        /// <summary>
        /// String values sent as the "outcome" property and compared in Complete, Summarise and
        /// Classify.
        /// </summary>
        public static class Outcome
        {
            public const string Succeeded = "succeeded";
            public const string Partial   = "partial";
            public const string Failed    = "failed";
            public const string Cancelled = "cancelled";
            public const string Blocked   = "blocked";
        }
    }

    /// <summary>
    /// Disk-backed, bounded, non-blocking queue of telemetry events. Owns
    /// batching; the upload is the <c>send</c> delegate.
    /// </summary>
    /// <remarks>
    /// A trailing timer coalesces a burst of events into a single batch
    /// without letting the caller wait on the upload. The file is opened
    /// exclusively and retried while another process holds it; reads never
    /// hold the file across the awaited send.
    /// </remarks>
    public sealed class TelemetryQueue : IDisposable
    {
        /// <summary>
        /// File holding one event per line, shared with any other process that opens the same path.
        /// </summary>
        private readonly string _path;
        private readonly Func<IReadOnlyList<string>, Task<bool>> _send;
        /// <summary>
        /// Wait before a normal flush; _retryDelay below is the wait after a failed send.
        /// </summary>
        private readonly TimeSpan _delay;
        private readonly TimeSpan _retryDelay;
        /// <summary>
        /// Cap applied separately to the file lines and to the memory list; the oldest entries are
        /// dropped first.
        /// </summary>
        private readonly int _maxQueued;
        private readonly int _batchSize;

        private readonly Timer _timer;
        /// <summary>
        /// Serialises access to the file and to _memory within this process; the exclusive file
        /// share handles other processes.
        /// </summary>
        private readonly object _fileGate = new();
        /// <summary>
        /// Allows one flush at a time, so two flushes can't send the same lines.
        /// </summary>
        private readonly SemaphoreSlim _flushGate = new(1, 1);
        /// <summary>
        /// Holds events that couldn't be written because the file couldn't be opened.
        /// </summary>
        private readonly List<string> _memory = new();
        /// <summary>
        /// 1 while a timer tick is pending, so bursts of calls arm the timer only once.
        /// </summary>
        private int _scheduled;
        private volatile bool _disposed;

        /// <param name="send">Submit one batch; false keeps it for the retry.</param>
        public TelemetryQueue(string path, Func<IReadOnlyList<string>, Task<bool>> send,
                              TimeSpan delay, TimeSpan retryDelay, int maxQueued, int batchSize)
        {
            _path       = path;
            _send       = send;
            _delay      = delay;
            _retryDelay = retryDelay;
            _maxQueued   = maxQueued;
            _batchSize  = batchSize;
            // Created with infinite due time and period, so the timer stays idle until Schedule
            // arms it.
            _timer      = new Timer(_ => OnTimer(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Enqueue(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            // A newline inside the JSON would split one event over two lines of the file.
            json = json.Replace("\r", "").Replace("\n", "");   // one event per line

            // Must never throw.
            try
            {
                lock (_fileGate)
                {
                    // If the file can't be used, the event goes to memory. With a cap of 100, the
                    // 101st line pushes out the oldest.
                    if (!TryWithFile(lines => { lines.Add(json); Trim(lines); return true; }))
                    {
                        _memory.Add(json);
                        Trim(_memory);
                    }
                }
            }
            catch { }

            // Runs even if storing failed. If a tick is already pending, this does nothing, so
            // later events don't delay the first one's flush.
            Schedule(_delay);
        }

        /// <summary>Push whatever is already queued (e.g. from a previous session) out on the next tick.</summary>
        public void ScheduleFlush() => Schedule(_delay);

        public IReadOnlyList<string> Pending()
        {
            lock (_fileGate)
            {
                var result = new List<string>();
                // Returning false keeps the file unchanged. File lines come before memory lines,
                // so the oldest stored events are sent first.
                TryWithFile(lines => { result.AddRange(lines); return false; });
                result.AddRange(_memory);
                return result;
            }
        }

        /// <summary>Send everything currently queued; each batch is awaited to completion.</summary>
        public async Task FlushAsync(int maxBatches = int.MaxValue)
        {
            // A second caller waits here until the running flush ends.
            await _flushGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // With batch size 50 and 120 pending, it sends 50, 50 and 20, then finds an empty
                // batch and returns.
                for (int i = 0; i < maxBatches; i++)
                {
                    var batch = Pending().Take(_batchSize).ToList();
                    if (batch.Count == 0) return;

                    bool ok;
                    // An exception from the send delegate is treated the same as a false result.
                    try { ok = await _send(batch).ConfigureAwait(false); }
                    catch { ok = false; }

                    // The failed batch stays queued and will be tried again after the retry delay.
                    // If a tick is already pending, that tick is used.
                    if (!ok)
                    {
                        Schedule(_retryDelay);
                        return;
                    }
                    Remove(batch);
                }

                // Reached only when maxBatches ran out before the queue emptied.
                if (Pending().Count > 0) Schedule(_delay);
            }
            catch { /* Telemetry never propagates. */ }
            finally { _flushGate.Release(); }
        }

        /// <summary>
        /// After this, Schedule and OnTimer do nothing; a flush already running is not stopped.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            try { _timer.Dispose(); } catch { }
        }

        private void Schedule(TimeSpan delay)
        {
            if (_disposed) return;
            // Only the caller that moves the flag from 0 to 1 arms the timer. If Change throws,
            // the flag is cleared so a later call can try again.
            if (Interlocked.CompareExchange(ref _scheduled, 1, 0) != 0) return;
            try { _timer.Change(delay, Timeout.InfiniteTimeSpan); }
            catch { Interlocked.Exchange(ref _scheduled, 0); }
        }

        private void OnTimer()
        {
            // Cleared before the flush so the flush can schedule the next tick.
            Interlocked.Exchange(ref _scheduled, 0);
            if (_disposed) return;
            // Runs the flush on the thread pool, so the timer callback returns at once and errors
            // are discarded.
            _ = Task.Run(async () => { try { await FlushAsync().ConfigureAwait(false); } catch { } });
        }

        private void Trim(List<string> lines)
        {
            if (lines.Count > _maxQueued)
                lines.RemoveRange(0, lines.Count - _maxQueued);
        }

        /// <summary>
        /// List.Remove deletes the first match, so each sent line removes one stored copy and
        /// duplicates stay as many as weren't sent. Memory is checked first and the rest is taken
        /// from the file. If the file can't be opened, those lines stay queued and are sent again.
        /// </summary>
        private void Remove(IReadOnlyList<string> sent)
        {
            lock (_fileGate)
            {
                var remaining = new List<string>(sent);
                foreach (var line in sent)
                    if (_memory.Remove(line)) remaining.Remove(line);

                if (remaining.Count == 0) return;
                TryWithFile(lines =>
                {
                    var changed = false;
                    foreach (var line in remaining) changed |= lines.Remove(line);
                    return changed;
                });
            }
        }

        /// <summary>Runs the change under an exclusive lock on the file, retrying while another process holds it.</summary>
        private bool TryWithFile(Func<List<string>, bool> change)
        {
            // Up to 20 attempts with 15 ms sleeps between them, so about 285 ms of waiting at
            // most. An IOException on the last attempt falls to the general catch and returns
            // false.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    var dir = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    // FileShare.None locks out other processes while the file is open.
                    // OpenOrCreate starts an empty file if none exists.
                    using var stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

                    var lines = new List<string>();
                    // leaveOpen keeps the stream usable for the rewrite after reading. Blank lines
                    // are skipped.
                    using (var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            if (!string.IsNullOrWhiteSpace(line))
                                lines.Add(line);
                    }

                    // Only when the change reports a modification is the whole file rewritten from
                    // the start: truncated, then written as UTF-8 without a BOM, each line ending
                    // in "\n".
                    if (change(lines))
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        stream.SetLength(0);
                        using var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true);
                        foreach (var line in lines) writer.Write(line + "\n");
                    }
                    // True means the file was read, whether or not it was rewritten.
                    return true;
                }
                catch (IOException) when (attempt < 19)
                {
                    Thread.Sleep(15);   // Another process has it
                }
                catch { return false; }
            }
            return false;
        }
    }
}
