using Valbera.Integration;

namespace Valbera.CLI;

/// <summary>How a set of jobs ended, for the exit code and the refusals a job ends in.</summary>
public static class JobOutcome
{
    /// <summary>Any job ended "failed"; a cancelled or skipped job is not a failure.</summary>
    public static bool AnyFailed(IEnumerable<JobStates> states)
        => states.Any(s => CliJobDocument.StateOf(s) == CliJobDocument.StateFailed);

    /// <summary>What ends a job that would send its files to Valbera's servers under --cloud Disallowed.</summary>
    public static Exception CloudDisallowed() => new CliErrorException(new CliError
    {
        Code = CliErrorCode.NoSkill,
        Message = "This skill runs on Valbera's servers, which --cloud Disallowed does not allow.",
        Hint = "Add --cloud Allowed to let Valbera's servers run it; the files are uploaded for the conversion.",
        Next = "--cloud Allowed"
    });
}
