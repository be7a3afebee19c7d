/*
 * Defines log severities, a mutable message struct that carries the caller's file, member and
 * line, and a handler delegate for received messages.
 */
namespace Valbera.Core;

public enum LogLevel
{
    Info,
    Warning,
    Error,
    Debug
}

public struct LogMessage
{
    public LogLevel LogLevel;
    public string Message;
    public object Args;
    public string CallerFilePath;
    public string CallerMemberName;
    public int CallerLineNumber;
}

public delegate void LogMessageReceivedHandler(object sender, LogMessageReceivedArgs e);
