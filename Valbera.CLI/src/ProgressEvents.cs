namespace Valbera.CLI;

/// <summary>
/// --progress json: one JSON object per line on stderr for each step and each change of a job, so a
/// caller (the MCP server, a script) can follow the run while stdout waits for the result.
/// </summary>
public static class ProgressEvents
{
    private static readonly object WriteLock = new();

    /// <summary>A job's state, with its progress (0-100) while it runs and its outputs or error once it ends.</summary>
    public static void Job(int order, IEnumerable<string> inputs, string state, double? progress, IEnumerable<string> outputs = null, string error = null)
    {
        if (!CliConsole.ProgressJson)
        {
            return;
        }
        Write(new { @event = "job", order, inputs = inputs?.ToList(), state, progress, outputs = outputs?.ToList(), error });
    }

    /// <summary>A step of the whole run, such as unpacking the skill.</summary>
    public static void Step(string step)
    {
        if (!CliConsole.ProgressJson)
        {
            return;
        }
        Write(new { @event = "step", step });
    }

    private static void Write(object e)
    {
        // Jobs report from several threads; a lock keeps each event on a line of its own.
        lock (WriteLock)
        {
            CliConsole.Error.WriteLine(CliConsole.ToJson(e, false));
            CliConsole.Error.Flush();
        }
    }
}
