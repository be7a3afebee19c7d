/*
 * Implements ILogger with Info, Warning, Error and Debug methods whose bodies are empty, so every
 * message and argument passed in is discarded. The compiler fills in the caller file path, member
 * name and line number at each call site, but this class reads none of them.
 */
using System.Runtime.CompilerServices;

namespace Valbera.Integration;

public class DefaultLogger : ILogger
{
    public void Info(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0)
    {
    }

    public void Warning(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0)
    {
    }

    public void Error(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0)
    {
    }

    public void Debug(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
        [CallerMemberName] string callerMemberName = "",
        [CallerLineNumber] int callerLineNumber = 0)
    {
    }
}
