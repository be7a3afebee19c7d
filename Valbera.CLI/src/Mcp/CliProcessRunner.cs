using System.Text;

namespace Valbera.CLI.Mcp;

/// <summary>What one CLI run left: its stdout, its stderr and its exit code.</summary>
public sealed record CliRun(string Stdout, string Stderr, int ExitCode);

/// <summary>Runs a lordaza command line for a tool.</summary>
public interface ICliRunner
{
    /// <summary>Runs the command; onProgress gets each stderr line as it is written.</summary>
    Task<CliRun> RunAsync(IReadOnlyList<string> args, McpCallContext context, Action<string>? onProgress, CancellationToken ct);
}

/// <summary>
/// Runs lordaza commands in this process, on the MCP surface, with stdout and stderr captured. The
/// console writers are the process's own, so one command runs at a time.
/// </summary>
public sealed class CliProcessRunner : ICliRunner
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CliHost _host;
    private string? _client;

    public CliProcessRunner()
    {
        _host = new CliHost(name => name switch
        {
            CliHost.SurfaceVariable => "mcp",
            CliHost.McpClientVariable => _client ?? Environment.GetEnvironmentVariable(name),
            _ => Environment.GetEnvironmentVariable(name)
        });
    }

    public async Task<CliRun> RunAsync(IReadOnlyList<string> args, McpCallContext context, Action<string>? onProgress, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        var (stdout, stderr) = (CliConsole.Out, CliConsole.Error);
        var (json, progressJson) = (CliConsole.Json, CliConsole.ProgressJson);
        try
        {
            _client = context.ClientName;
            var output = new StringWriter();
            var error = new LineWriter(onProgress);
            CliConsole.Out = output;
            CliConsole.Error = error;
            var exitCode = await CliParser.InvokeAsync(_host, args, ct);
            return new CliRun(output.ToString(), error.ToString(), exitCode);
        }
        finally
        {
            (CliConsole.Out, CliConsole.Error) = (stdout, stderr);
            (CliConsole.Json, CliConsole.ProgressJson) = (json, progressJson);
            _gate.Release();
        }
    }

    /// <summary>Keeps everything written, and hands each finished line on as it ends.</summary>
    private sealed class LineWriter(Action<string>? onLine) : TextWriter
    {
        private readonly StringBuilder _all = new();
        private readonly StringBuilder _line = new();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            string? ended = null;
            lock (_all)
            {
                _all.Append(value);
                if (value == '\n')
                {
                    ended = _line.ToString().TrimEnd('\r');
                    _line.Clear();
                }
                else
                {
                    _line.Append(value);
                }
            }
            if (ended is not null) onLine?.Invoke(ended);
        }

        public override void Write(string? value)
        {
            foreach (var c in value ?? "") Write(c);
        }

        public override string ToString()
        {
            lock (_all) return _all.ToString();
        }
    }
}
