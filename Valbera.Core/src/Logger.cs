/*
 * Turns logging calls into events: each of Logger's four level methods builds a LogMessage with
 * the level, text, arguments and the caller's file, member and line, and publishes it through its
 * LoggerContext, which raises LogMessageReceived to its subscribers. Neither class keeps a buffer,
 * so an entry written while nobody is subscribed is lost.
 */
using System.Runtime.CompilerServices;
using Valbera.Integration;

namespace Valbera.Core;

/// <summary>
/// Event arguments carrying the log entry that was written.
/// </summary>
public class LogMessageReceivedArgs : EventArgs
{
	public LogMessageReceivedArgs(LogMessage logMessage)
	{
		LogMessage = logMessage;
	}

	public LogMessage LogMessage { get; }
}

/// <summary>
/// Where log entries go: every entry written through a <see cref="Logger"/> is raised here.
/// </summary>
public class LoggerContext
{
	public event LogMessageReceivedHandler LogMessageReceived;

	public void Publish(LogMessage logMessage)
	{
		// Handlers run synchronously on the logging thread in subscription order, and an exception
		// thrown by a handler reaches the code that called the log method.
		LogMessageReceived?.Invoke(this, new LogMessageReceivedArgs(logMessage));
	}
}

/// <summary>
/// The core logger: turns each call into a <see cref="LogMessage"/> and hands it to its context.
/// </summary>
public class Logger : ILogger
{
	public Logger(LoggerContext context)
	{
		Context = context;
	}

	public LoggerContext Context { get; }

	/// <summary>
	/// The compiler fills the caller attributes at each call site, so callers pass only the message
	/// and optional args.
	/// </summary>
	public void Info(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
		[CallerMemberName] string callerMemberName = "",
		[CallerLineNumber] int callerLineNumber = 0)
		=> _Log(LogLevel.Info, message, args, callerFilePath, callerMemberName, callerLineNumber);

	public void Warning(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
		[CallerMemberName] string callerMemberName = "",
		[CallerLineNumber] int callerLineNumber = 0)
		=> _Log(LogLevel.Warning, message, args, callerFilePath, callerMemberName, callerLineNumber);

	public void Error(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
		[CallerMemberName] string callerMemberName = "",
		[CallerLineNumber] int callerLineNumber = 0)
		=> _Log(LogLevel.Error, message, args, callerFilePath, callerMemberName, callerLineNumber);

	public void Debug(string message, object? args = null, [CallerFilePath] string callerFilePath = "",
		[CallerMemberName] string callerMemberName = "",
		[CallerLineNumber] int callerLineNumber = 0)
		=> _Log(LogLevel.Debug, message, args, callerFilePath, callerMemberName, callerLineNumber);

	private void _Log(LogLevel level, string message, object args, string callerFilePath, string callerMemberName, int callerLineNumber)
	{
		// With a null context the entry is silently discarded.
		Context?.Publish(new LogMessage
		{
			LogLevel = level,
			Message = message,
			Args = args,
			CallerFilePath = callerFilePath,
			CallerMemberName = callerMemberName,
			CallerLineNumber = callerLineNumber
		});
	}
}
