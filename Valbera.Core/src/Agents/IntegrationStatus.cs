using System.Text.Json.Serialization;

namespace Valbera.Core.Agents;

/// <summary>
/// Where one agent integration stands right now.
/// </summary>
public sealed class IntegrationStatus
{
    public AgentIntegrationKind Kind { get; init; }
    public string File { get; init; }
    public IntegrationState State { get; init; }
    public string? Detail { get; init; }

    /// <summary>
    /// Debug payload for logs — never a user message. User-facing text
    /// must come from a <see cref="IntegrationState"/>, never from this field.
    /// </summary>
    public string? TechnicalDetail { get; init; }

    /// <summary>
    /// Both states mean the entry carries our marker, so an outdated entry still counts as
    /// installed by us.
    /// </summary>
    public bool IsOurs => State == IntegrationState.Installed
                       || State == IntegrationState.Outdated;
}

/// <summary>
/// How Valbera could work with one agent, and how it actually does.
/// </summary>
public sealed class AgentStatus
{
    public AgentDefinition Agent { get; init; } = null!;

    /// <summary>Is the agent installed at all?</summary>
    public bool Found { get; init; }

    /// <summary>Where we found it, when we found it.</summary>
    public string? FoundPath { get; init; }

    public bool Running { get; init; }

    public IntegrationStatus? Skill { get; init; }
    public IntegrationStatus? Mcp { get; init; }

    /// <summary>
    /// Skill and Mcp may be null; only the ones present are yielded, so Installed and Working are
    /// false when neither exists.
    /// </summary>
    public IEnumerable<IntegrationStatus> Integrations =>
        new[] { Skill, Mcp }.Where(i => i is not null)!;

    public bool Installed => Integrations.Any(i => i.IsOurs);
    /// <summary>
    /// Working needs an entry that matches current output exactly, while Installed also accepts
    /// outdated ones.
    /// </summary>
    public bool Working => Integrations.Any(i => i.State == IntegrationState.Installed);

    /// <summary>Entries carrying the marker but not byte-for-byte what Valbera writes now.</summary>
    public IEnumerable<IntegrationStatus> OutdatedIntegrations =>
        Integrations.Where(i => i.State == IntegrationState.Outdated);
}

/// <summary>
/// One change the installer proposes. The diff comes first so a user reads exactly what
/// will happen before confirming.
/// </summary>
public sealed class PlannedChange
{
    public string Agent { get; init; }
    public string AgentName { get; init; }
    public AgentIntegrationKind Kind { get; init; }

    public string File { get; init; }
    /// <summary>
    /// Kept out of the JSON along with the other internal apply-time fields, so serialised plans
    /// show only what the user reviews.
    /// </summary>
    [JsonIgnore]
    internal bool AddsContainer { get; init; }
    public ChangeAction Action { get; init; }
    public string Reason { get; init; }

    public IReadOnlyList<string> LinesAdded { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> LinesRemoved { get; init; } = Array.Empty<string>();

    public string? Detail { get; init; }
    public bool Backup { get; init; }
    public bool RestartNeeded { get; init; }

    [JsonIgnore]
    internal IReadOnlyList<(string Path, string Summary)> Deletes { get; init; }
        = Array.Empty<(string, string)>();

    /// <summary>
    /// Only paths are exposed for serialisation; the summaries stay internal with Deletes.
    /// </summary>
    public IReadOnlyList<string> AlsoDeletes => Deletes.Select(d => d.Path).ToList();

    public string? Note { get; init; }

    /// <summary>
    /// Only adding, updating, removing and deleting write; the other actions show a line and leave
    /// the file alone.
    /// </summary>
    [JsonIgnore]
    public bool WillWrite => Action is ChangeAction.Create or ChangeAction.Add or ChangeAction.Update
        or ChangeAction.Remove or ChangeAction.Delete;

    [JsonIgnore]
    internal string? NewText { get; init; }
    /// <summary>
    /// The text the plan was computed from, kept so applying can compare it with the file as it is
    /// then.
    /// </summary>
    [JsonIgnore]
    internal string? PlannedAgainst { get; init; }
    [JsonIgnore]
    internal bool Bom { get; init; }
}

/// <summary>One <see cref="PlannedChange"/>, and what happened applying it.</summary>
public sealed class AppliedChange
{
    /// <summary>
    /// Null-forgiving default: every producer is expected to set Change.
    /// </summary>
    public PlannedChange Change { get; init; } = null!;
    public bool Ok { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Null when no backup was made.
    /// </summary>
    public string? BackupFile { get; init; }
}

/// <summary>
/// What the user picked: an agent and the integration kinds to install for it.
/// </summary>
public sealed record AgentSelection(string AgentId, IReadOnlyList<AgentIntegrationKind> Kinds);
