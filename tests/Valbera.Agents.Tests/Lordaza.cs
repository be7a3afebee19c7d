using Valbera.CLI;

// The CLI's console, the agent command's overrides and the release URL are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valbera.Agents.Tests;

/// <summary>Runs a lordaza command line in this process, as Main does, and keeps what it writes.</summary>
internal static class Lordaza
{
    public static async Task<(int ExitCode, string Stdout, string Stderr)> RunAsync(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        CliConsole.Out = stdout;
        CliConsole.Error = stderr;
        try
        {
            var exitCode = await Valbera.CLI.Program.RunAsync(args, new CliHost(_ => null), output: stdout, error: stderr);
            return (exitCode, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            CliConsole.Out = null;
            CliConsole.Error = null;
            CliConsole.Json = false;
        }
    }
}
