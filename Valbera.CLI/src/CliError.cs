using System.Text.Json.Serialization;

namespace Valbera.CLI;

/// <summary>
/// A failure of a whole command invocation, written on stderr (or as a JSON document with <c>--json</c>).
/// </summary>
public sealed record CliError
{
    public CliErrorCode Code { get; init; }

    /// <summary>What went wrong.</summary>
    public string Message { get; set; }
    public string ForUser { get; init; } = null;

    /// <summary>One line on what the user can do.</summary>
    public string Hint { get; init; } = null;

    /// <summary>A page to open for it.</summary>
    public string Url { get; init; } = null;

    /// <summary>The command to run next.</summary>
    public string Next { get; init; } = null;
    public string UpgradeUrl { get; init; } = null;

    /// <summary>
    /// Derived from the code on every read and kept out of the JSON document, so the exit code
    /// never appears in the written error.
    /// </summary>
    [JsonIgnore] public int ExitCode => CliErrors.ExitCodeFor(Code);

    /// <summary>
    /// The hint always points at help; without a given next step the next command is help as well.
    /// </summary>
    public static CliError Usage(string message, string next = null) => new()
    {
        Code = CliErrorCode.UsageError,
        Message = message,
        Hint = "Run 'lordaza --help' to see the options.",
        Next = next ?? "lordaza --help"
    };
}

/// <summary>Failing with a <see cref="CliError"/> from deep inside a handler, as an exception.</summary>
public sealed class CliErrorException : Exception
{
    public CliError Error { get; }

    /// <summary>
    /// The message doubles as the exception's message, so logs that print only the exception still
    /// show it.
    /// </summary>
    public CliErrorException(CliError error)
        : base(error.Message)
    {
        Error = error;
    }
}
