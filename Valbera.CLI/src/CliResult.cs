using System.Collections.Generic;
using System.Linq;
using Valbera.Core.Utils;
using Valbera.Integration;
using Valbera.License.Client;

namespace Valbera.CLI;

/// <summary>
/// The machine-readable document <c>--json</c> writes to stdout. It is the CLI's
/// contract with a caller, so it carries its own <see cref="SchemaVersion"/>: a
/// later release may change anything past it and an old client simply ignores the
/// fields it does not know.
///
/// "Outputs" is the file a caller acts on. Per job, OutputFiles are not complete
/// until the job is Done — a later step's writes are added to the same model as
/// they land — and the list here is read once every job has finished.
/// </summary>
public sealed class CliResult
{
    /// <summary>
    /// Callers branch on this number, so any change to the meaning of an existing field needs it
    /// raised.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// "ok" — no job failed or was cancelled.
    /// "partial" — some jobs were done, at least one was cancelled or failed.
    /// "error" — no job was done.
    /// </summary>
    public const string StatusOk = "ok";
    /// <summary>
    /// The three status words are wire values that callers compare against; renaming one breaks
    /// them.
    /// </summary>
    public const string StatusPartial = "partial";
    public const string StatusError = "error";

    /// <summary>
    /// This starts as "ok" and is only corrected by SetJobs or Fail, so a run that sets neither
    /// reports ok.
    /// </summary>
    public string Status { get; set; } = StatusOk;

    /// <summary>
    /// How the free uses stand after this run, else null. A machine caller reads
    /// it rather than parsing <see cref="ForUser"/>.
    /// </summary>
    public CliAllowance? Allowance { get; set; }

    /// <summary>
    /// The same fact as one sentence for a person reading untyped output.
    /// </summary>
    public string? ForUser { get; set; }

    /// <summary>Where to buy more, for the same reader.</summary>
    public string? UpgradeUrl { get; set; }

    /// <summary>
    /// What the paid account buys that the free uses do not, for the reader who
    /// still has some.
    /// </summary>
    public string? Next { get; set; }

    /// <summary>
    /// The newest CLI version when it has passed the current one.
    /// </summary>
    public string? UpdateAvailable { get; set; }

    /// <summary>
    /// Entries are in job order after SetJobs, not in the order jobs finished.
    /// </summary>
    public List<CliJobDocument> Jobs { get; set; } = new();

    /// <summary>
    /// Only on --dry-run: what WOULD run.
    /// </summary>
    public CliDryRun? DryRun { get; set; }

    /// <summary>
    /// This is the concatenation of each job's Outputs in job order. It can repeat a path if two
    /// jobs report the same file.
    /// </summary>
    public List<string> Outputs { get; set; } = new();

    public CliError? Error { get; set; }

    /// <summary>
    /// Records the failure and leaves the outcome to the jobs that ran, so what
    /// exists is still reported.
    /// </summary>
    public int Fail(CliError error)
    {
        Error = error;
        // Only "done" counts as done. Skipped jobs do not lift a failure to partial.
        var anyDone = Jobs.Any(j => j.State == CliJobDocument.StateDone);
        // An error with nothing done is "error"; with at least one job done it is "partial", never
        // "ok".
        Status = anyDone ? StatusPartial : StatusError;
        // The exit code comes from the error, whatever the status, so a partial run still exits
        // with the error's code.
        return error.ExitCode;
    }

    /// <summary>
    /// Fills Jobs, Outputs and Status from what each job reached.
    ///
    /// The state is the job's own — ok and failed are not inferred from whether
    /// files exist: a multi-step job has produced readable output before it has
    /// finished. Outputs is read from the finished models, after the run, because
    /// OutputFiles is appended as each step lands and is not complete before that.
    /// </summary>
    public void SetJobs(IEnumerable<CliJobResult> results)
    {
        // Results arrive in completion order, so sorting by Order makes the document stable across
        // runs.
        Jobs = results.OrderBy(r => r.Order).Select(CliJobDocument.From).ToList();
        Outputs = Jobs.SelectMany(j => j.Outputs).ToList();

        // Skipped jobs count neither as done nor as failed, so a run of only skipped jobs is "ok".
        var done = Jobs.Count(j => j.State == CliJobDocument.StateDone);
        // Cancelled jobs count as failures for the status, the same as failed ones.
        var failed = Jobs.Count(j => j.State == CliJobDocument.StateFailed || j.State == CliJobDocument.StateCancelled);
        // For example, 3 done and 1 failed gives partial, 0 done and 2 cancelled gives error, and
        // 0 failed gives ok whatever else happened.
        Status = failed == 0 ? StatusOk : done > 0 ? StatusPartial : StatusError;
    }
}

/// <summary>
/// One job as the CLI document states it: its inputs, the state it reached as the
/// wire word it is reported as on stdout and in --progress-json, the outputs that
/// state produced, and why it failed when it did.
/// </summary>
public sealed class CliJobDocument
{
    /// <summary>Reached its last step and the output exists.</summary>
    public const string StateDone = "done";

    /// <summary>The job did not produce its output.</summary>
    public const string StateFailed = "failed";

    /// <summary>A routed-away file, distinct from one that failed.</summary>
    public const string StateSkipped = "skipped";

    /// <summary>Never ran or stopped waiting.</summary>
    public const string StateCancelled = "cancelled";

    /// <summary>The first input.</summary>
    public string? Input { get; init; }

    /// <summary>
    /// Every input a job took, when it took more than one. <see cref="Input"/> stays
    /// for backward compatibility; this is set only when a job took more than one
    /// file, so a single-input job is unchanged.
    /// </summary>
    public List<string>? Inputs { get; init; }

    /// <summary>
    /// This always holds one of the four State constants, because it is only set through StateOf.
    /// </summary>
    public string State { get; init; }

    public string? Error { get; init; }

    public List<string> Outputs { get; init; } = new();

    /// <summary>
    /// A job still waiting, running or unassigned when it is read never finished, so it is reported
    /// as cancelled rather than failed. Any state not listed, Pending included, maps to failed.
    /// </summary>
    public static string StateOf(JobStates state) => state switch
    {
        JobStates.Done or JobStates.DoneWith => StateDone,
        JobStates.Skipped => StateSkipped,
        JobStates.Cancelled => StateCancelled,
        JobStates.Waiting or JobStates.InProgress or JobStates.Unassigned => StateCancelled,
        _ => StateFailed
    };

    /// <summary>
    /// Error is set only for failed or cancelled jobs. The message from the exception is preferred,
    /// and an empty one falls back to FailedMessage, which may itself be null.
    /// </summary>
    public static CliJobDocument From(CliJobResult r) => new()
    {
        Input = r.InputFiles?.FirstOrDefault(),
        Inputs = r.InputFiles is { Count: > 1 } ? r.InputFiles.ToList() : null,
        Outputs = r.OutputFiles?.ToList() ?? new List<string>(),
        State = StateOf(r.State),
        Error = StateOf(r.State) is StateFailed or StateCancelled
            ? SkillFailureMessage.For(r.Exception) is var msg and { Length: > 0 } ? msg : r.FailedMessage
            : null
    };
}

/// <summary>
/// The fact the human sentence, the document and the stderr guard all come from — one
/// construction, so they cannot disagree about what is left.
/// </summary>
public sealed class CliAllowance
{
    /// <summary>Free uses taken so far.</summary>
    public int Used { get; init; }

    /// <summary>Free uses in total.</summary>
    public int Limit { get; init; }
}

/// <summary>What a plan would do, reported instead of done.</summary>
public sealed class CliDryRun
{
    /// <summary>
    /// Entries are listed in the order given.
    /// </summary>
    public List<CliDryRunInput> Inputs { get; set; } = new();

    /// <summary>Named so a reader knows before the run whether its files are overwritten — the same path the run reports in Outputs.</summary>
    public string? OutputDirectory { get; set; }

    public List<CliDryRunStep> Steps { get; set; } = new();

    /// <summary>Whether the run would go ahead.</summary>
    public bool WouldRun { get; set; }

}

/// <summary>One input file under --dry-run, named before its output exists.</summary>
public sealed class CliDryRunInput
{
    public string? Path { get; init; }

    /// <summary>The type the file is detectable as — what the plan routes on.</summary>
    public string? FileType { get; init; }
}

/// <summary>One step a plan would issue — the steps a run would execute, nothing given.</summary>
public sealed class CliDryRunStep
{
    /// <summary>The built command (e.g. ocr), or the skill when it has none.</summary>
    public string? Command { get; init; }

    public string? Skill { get; init; }

    /// <summary>The plugin that provides the skill.</summary>
    public string? Plugin { get; init; }

    /// <summary>A cloud-bound step.</summary>
    public bool Cloud { get; init; }

    /// <summary>Option name → value for the step.</summary>
    public Dictionary<string, object?> Parameters { get; init; } = new();
}
