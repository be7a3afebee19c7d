namespace Valbera.CLI;

/// <summary>
/// What kind of failure a <see cref="CliError"/> is. The name is the <c>code</c> of the JSON error
/// document; <see cref="CliErrors.ExitCodeFor"/> gives the exit code. Where two names stand for one
/// failure they share a value, so both give the same exit code.
/// </summary>
public enum CliErrorCode
{
    /// <summary>A job or step failed (exit 1); also the code of an error that names none.</summary>
    JobFailed,

    /// <summary>The command line was not understood (exit 2).</summary>
    UsageError,

    /// <summary>A skill parameter is unknown, duplicated or out of range (exit 2).</summary>
    ParameterInvalid,

    /// <summary>Valbera does not recognise the file type (exit 3).</summary>
    UnknownFileType,

    /// <summary>No skill does this command for these files (exit 3).</summary>
    NoSkill,

    /// <summary>A paid plan is needed (exit 4).</summary>
    PlanRequired,

    /// <summary>The account has too few credits (exit 4).</summary>
    NotEnoughCredits,

    /// <summary>The free command-line conversions are used up (exit 5).</summary>
    CliAllowanceUsed,

    /// <summary>The same as <see cref="CliAllowanceUsed"/>.</summary>
    AllowanceExhausted = CliAllowanceUsed,

    /// <summary>A Valbera service could not be reached (exit 6).</summary>
    NetworkError,

    /// <summary>A Valbera service answered with an error (exit 6).</summary>
    ServiceError,

    /// <summary>The run was cancelled (exit 7).</summary>
    Cancelled,

    /// <summary>A wait or a run passed its time limit (exit 7).</summary>
    Timeout,

    /// <summary>The same as <see cref="Timeout"/>.</summary>
    TimedOut = Timeout
}
