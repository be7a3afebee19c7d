using System.Runtime.CompilerServices;

namespace Valbera.Integration;

/// <summary>
/// Log sink handed to skills; the caller attributes are filled in by the compiler at each call site.
/// </summary>
public interface ILogger
{
    void Info(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0);

    void Warning(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0);

    void Error(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0);

    void Debug(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0);
}

/// <summary>
/// The level of one log message, in the order of the ILogger methods.
/// </summary>
public enum LogLevel
{
    Info,
    Warning,
    Error,
    Debug
}
