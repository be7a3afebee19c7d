using Valbera.Core;

namespace Valbera.CLI;

/// <summary>
/// The messages a command shows a person: information on stdout (stderr when stdout holds a JSON
/// document), errors, hints and log messages on stderr.
/// </summary>
public static class AlertHelpers
{
    private static TextWriter Messages => CliConsole.Json ? CliConsole.Error : CliConsole.Out;

    public static void ShowInfo(string message) => CliConsole.WriteLine(Messages, message);

    public static void ShowError(string message) => CliConsole.WriteLine(CliConsole.Error, message, ConsoleColor.Red);

    /// <summary>The exception's message; with --loglevel Verbose the whole exception.</summary>
    public static void ShowException(Exception ex, CliArguments arguments)
        => ShowError(arguments?.LogLevel == LogLevel.Verbose ? ex.ToString() : ex.Message);

    /// <summary>The whole exception, only with --loglevel Verbose.</summary>
    public static void ShowExceptionIfDebug(Exception ex, CliArguments arguments)
    {
        if (arguments?.LogLevel == LogLevel.Verbose)
        {
            ShowError(ex.ToString());
        }
    }

    /// <summary>
    /// The error's hint lines in text mode. A JSON document carries them itself, and headless or
    /// progress-JSON runs keep stderr to errors and events.
    /// </summary>
    public static void ShowHint(CliError error, CliArguments arguments)
    {
        if (arguments != null && (arguments.Json || arguments.ProgressJson || arguments.LogLevel == LogLevel.Headless))
        {
            return;
        }
        WriteHint(error);
    }

    /// <summary>What the person can do about the error: its sentence for the user, hint, page and next command.</summary>
    public static void WriteHint(CliError error)
    {
        if (error.ForUser != null) CliConsole.WriteWrapped(CliConsole.Error, error.ForUser, ConsoleColor.Yellow);
        if (error.Hint != null) CliConsole.WriteWrapped(CliConsole.Error, error.Hint, ConsoleColor.DarkGray);
        if (error.Url != null && error.ForUser?.Contains(error.Url) != true) CliConsole.WriteLine(CliConsole.Error, "See: " + error.Url, ConsoleColor.DarkGray);
        if (error.Next != null) CliConsole.WriteLine(CliConsole.Error, "Next: " + error.Next, ConsoleColor.DarkGray);
    }

    /// <summary>
    /// A message of the core logger, on stderr: debug ones only with --loglevel Verbose, and only errors
    /// when headless.
    /// </summary>
    public static void ShowLogMessage(CliArguments arguments, LogMessage message)
    {
        var level = arguments?.LogLevel ?? LogLevel.Normal;
        switch (message.LogLevel)
        {
            case Valbera.Core.LogLevel.Error:
                ShowError(message.Message);
                break;
            case Valbera.Core.LogLevel.Warning when level != LogLevel.Headless:
                CliConsole.WriteLine(CliConsole.Error, message.Message, ConsoleColor.Yellow);
                break;
            case Valbera.Core.LogLevel.Info when level != LogLevel.Headless:
                CliConsole.WriteLine(CliConsole.Error, message.Message);
                break;
            case Valbera.Core.LogLevel.Debug when level == LogLevel.Verbose:
                CliConsole.WriteLine(CliConsole.Error, message.Message, ConsoleColor.DarkGray);
                break;
        }
    }
}
