using System.CommandLine;
using Valbera.Core.Agents;

namespace Valbera.CLI;

/// <summary>Everything a handler needs: the parse result, cancellation, the agent, the host.</summary>
public sealed class CliContext
{
    public ParseResult ParseResult { get; init; }
    public CancellationToken CancellationToken { get; init; }
    public bool Json { get; init; }
    public AgentIdentity Agent { get; init; }
    public CliHost Host { get; init; }

    /// <summary>
    /// Both accessors read from the parse result, which must be set, or they throw.
    /// </summary>
    public T Get<T>(Option<T> option) => ParseResult.GetValue(option);
    public T Get<T>(Argument<T> argument) => ParseResult.GetValue(argument);

    /// <summary>
    /// Resolved through the host on every access; the host builds the services once, so the agent
    /// seen first decides the identity.
    /// </summary>
    public CoreServices Core => Host.Core(Agent);
}
