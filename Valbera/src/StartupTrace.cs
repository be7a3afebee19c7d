using System;
using System.Diagnostics;
using System.IO;

namespace Valbera;

/// <summary>
/// Tiny, dependency-free phase timer for diagnosing cold-start cost.
/// Enabled by setting the VALBERA_STARTUP_TRACE=1 environment variable;
/// otherwise every call is a no-op (one cached bool check).
///
/// Each process appends to one shared file. A run is delimited by a header
/// line "--- pid &lt;id&gt;, &lt;time&gt;". Times are milliseconds since the OS
/// process start, with entries written in chronological order.
/// </summary>
public static class StartupTrace
{
    /// <summary>
    /// Read once per process; only the exact value "1" turns tracing on.
    /// </summary>
    private static readonly bool Enabled =
        Environment.GetEnvironmentVariable("VALBERA_STARTUP_TRACE") == "1";

    private static readonly object Gate = new();
    private static string? _file;
    private static DateTime _processStart;

    public static void Mark(string step)
    {
        if (!Enabled) return;
        try
        {
            // The lock keeps lines from concurrent threads whole and in order within this process.
            lock (Gate)
            {
                // The first call records the process start time and writes the run header, so all
                // later times share one base.
                if (_file == null)
                {
                    using var proc = Process.GetCurrentProcess();
                    _processStart = proc.StartTime.ToUniversalTime();
                    _file = Path.Combine(Path.GetTempPath(), "valbera-startup.txt");
                    File.AppendAllText(_file,
                        $"--- pid {Environment.ProcessId}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}");
                }

                // Measured from OS process start, so the time before Main ran is included; for
                // example, a process started 250 ms before the call logs "     250 ms  step".
                double ms = (DateTime.UtcNow - _processStart).TotalMilliseconds;
                File.AppendAllText(_file, $"{ms,8:F0} ms  {step}{Environment.NewLine}");
            }
        }
        catch
        {
            // Instrumentation must never break startup.
        }
    }
}
