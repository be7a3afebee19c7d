/*
 * Runs each command handler inside a shared frame. Run resolves the agent and builds a CliContext,
 * then sets the global JSON mode on CliConsole before the handler runs. Any exception that
 * CliErrors recognises is rendered by WriteError and becomes the exit code. CoreServices are built
 * lazily once per host under a lock and shared by later invocations. Every environment lookup goes
 * through one injectable delegate.
 */
using System.CommandLine;
using Valbera.Core.Agents;
using Microsoft.Extensions.DependencyInjection;

namespace Valbera.CLI;

/// <summary>
/// What every command handler is built on: the root's options, a <see cref="CliContext"/> built per
/// invocation (agent, json), and a wrapper that turns a <see cref="CliError"/> into output + exit code.
/// </summary>
public sealed class CliHost
{
    /// <summary>
    /// Recursive makes the option valid on every subcommand as well as the root.
    /// </summary>
    public Option<bool> JsonOption { get; } = new("--json") { Description = "Write one JSON document to stdout (messages go to stderr).", Recursive = true };

    public Option<string> UserAgentOption { get; } = new("--user-agent")
    {
        Description = "Who is running Valbera, e.g. \"claude-code/2.1\" (else VALBERA_USER_AGENT, else a guess).",
        Recursive = true,
        HelpName = "name/version"
    };

    public ServiceCollection Services { get; } = new();

    /// <summary>
    /// A null delegate falls back to the real process environment; tests can pass their own lookup.
    /// </summary>
    public CliHost(Func<string, string> environment = null)
    {
        _environment = environment ?? System.Environment.GetEnvironmentVariable;
    }

    public string Environment(string name) => _environment(name);

    public SkillCatalog SkillCatalogOverride { get; set; }

    public CoreServices CoreOverride { get; set; }

    /// <summary>
    /// An override short-circuits creation. Otherwise the first call creates the services and
    /// caches them, so later calls reuse them whatever agent they pass, and the lock keeps
    /// concurrent callers from creating two.
    /// </summary>
    public CoreServices Core(AgentIdentity agent)
    {
        if (CoreOverride != null) return CoreOverride;
        lock (_coreLock)
            return _core ??= CoreServices.Create(Services, Identity(agent, Surface));
    }

    /// <summary>
    /// The value is "mcp" only when the variable equals "mcp" ignoring case; unset or any other
    /// value gives "cli".
    /// </summary>
    public string Surface => string.Equals(_environment(SurfaceVariable), "mcp", StringComparison.OrdinalIgnoreCase) ? "mcp" : "cli";

    /// <summary>
    /// A null surface falls back to "cli", and a null agent leaves the agent fields null.
    /// </summary>
    public static Valbera.License.Client.ClientIdentity Identity(AgentIdentity agent, string surface = "cli")
        => new(surface ?? "cli", InstallChannel.Name(InstallChannel.Current), agent?.Agent, agent?.AgentSource);

    public Valbera.License.Client.ClientIdentity IdentityFor(AgentIdentity agent) => Identity(agent, Surface);

    public AgentIdentity ResolveAgent(ParseResult parseResult)
        => AgentIdentity.Resolve(parseResult.GetValue(UserAgentOption), _environment(McpClientVariable), _environment);

    public CliContext Context(ParseResult parseResult, CancellationToken ct)
    {
        var agent = ResolveAgent(parseResult);
        return new CliContext { ParseResult = parseResult, CancellationToken = ct, Json = parseResult.GetValue(JsonOption), Agent = agent, Host = this };
    }

    /// <summary>Wraps a handler with the error → output step.</summary>
    public void SetAction(Command command, Func<CliContext, Task<int>> action)
    {
        command.SetAction((parseResult, ct) => Run(parseResult, ct, action));
    }

    public async Task<int> Run(ParseResult parseResult, CancellationToken ct, Func<CliContext, Task<int>> action)
    {
        var context = Context(parseResult, ct);
        // This is static state, set before the handler runs so that everything the handler writes
        // follows --json.
        CliConsole.Json = context.Json;
        // The filter calls FromException; when it returns null the exception is not caught and
        // escapes Run.
        try
        {
            return await action(context);
        }
        catch (Exception e) when (CliErrors.FromException(e, ct) is { } error)
        {
            return WriteError(error, context.Json);
        }
    }

    /// <summary>
    /// In JSON mode a single failed CliResult document is written. Otherwise the message goes out,
    /// plus the hint unless progress is being reported as JSON. Either way the error's exit code is
    /// returned.
    /// </summary>
    public static int WriteError(CliError error, bool json)
    {
        if (json)
        {
            var document = new CliResult();
            document.Fail(error);
            CliConsole.WriteDocument(document);
        }
        else
        {
            AlertHelpers.ShowError(error.Message);
            if (!CliConsole.ProgressJson) AlertHelpers.WriteHint(error);
        }
        return error.ExitCode;
    }

    public const string SurfaceVariable = "VALBERA_SURFACE";
    public const string McpClientVariable = "VALBERA_MCP_CLIENT";

    private readonly Func<string, string> _environment;
    private CoreServices _core;
    private readonly object _coreLock = new();
}
