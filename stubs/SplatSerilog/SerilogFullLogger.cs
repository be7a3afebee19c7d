// Stand-in for Splat.Serilog (not served here): routes Splat's logging into a Serilog logger.
// Only what the desktop app calls: UseSerilogFullLogger.
using System;
using Serilog.Events;

namespace Splat.Serilog;

public static class MutableDependencyResolverExtensions
{
    /// <summary>
    /// Makes every Splat logger (this.Log(), LogHost.Default) write to the given Serilog logger.
    /// </summary>
    public static void UseSerilogFullLogger(this IMutableDependencyResolver services, global::Serilog.ILogger logger)
    {
        var full = new WrappingFullLogger(new SerilogLogger(logger));
        services.RegisterConstant<ILogManager>(new FuncLogManager(_ => full));
    }
}

/// <summary>
/// A Splat logger over Serilog; the type a message is about goes in as its SourceContext.
/// </summary>
internal sealed class SerilogLogger(global::Serilog.ILogger logger) : ILogger
{
    public LogLevel Level => LogLevel.Debug;

    public void Write(string message, LogLevel logLevel) => logger.Write(Map(logLevel), message);

    public void Write(Exception exception, string message, LogLevel logLevel) => logger.Write(Map(logLevel), exception, message);

    public void Write(string message, Type type, LogLevel logLevel) => logger.ForContext(type).Write(Map(logLevel), message);

    public void Write(Exception exception, string message, Type type, LogLevel logLevel) =>
        logger.ForContext(type).Write(Map(logLevel), exception, message);

    private static LogEventLevel Map(LogLevel level) => level switch
    {
        LogLevel.Debug => LogEventLevel.Debug,
        LogLevel.Info => LogEventLevel.Information,
        LogLevel.Warn => LogEventLevel.Warning,
        LogLevel.Error => LogEventLevel.Error,
        _ => LogEventLevel.Fatal
    };
}
