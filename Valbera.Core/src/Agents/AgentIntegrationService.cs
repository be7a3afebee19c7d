/*
 * Declares the shared vocabulary for agent integrations: the integration kind, target operating
 * system, MCP config entry styles, detected integration state and planned change action. It also
 * declares a delegate that yields a Blueprint for a recipe, file types and language.
 * IntegrationState and ChangeAction serialize as their member names through
 * JsonStringEnumConverter, so renaming a member changes the JSON they produce and accept.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Integration.OutputFileTypes;
using Valbera.Utils;
using Microsoft.Extensions.Logging;
using QuoteModeEnum = Valbera.Integration.OutputFileTypes.Csv.Row.QuoteModeEnum;

namespace Valbera.Core.Agents;

public enum AgentIntegrationKind
{
    Skill,
    Mcp
}

public enum AgentOs
{
    Windows,
    MacOs,
    Linux
}

/// <summary>
/// Implementations fetch the blueprint asynchronously, and the token lets the caller cancel the
/// fetch.
/// </summary>
public delegate Task<Blueprint> BlueprintSource(Recipe recipe, string[] fileTypes, string language, CancellationToken ct);

public enum McpEntryStyle
{
    McpServers,
    McpServersStdio,
    CopilotLocal,
    VsCodeServers,
    Opencode,
    CodexToml
}

[JsonConverter(typeof(JsonStringEnumConverter<IntegrationState>))]
public enum IntegrationState
{
    NotInstalled,
    Installed,
    Outdated,
    Foreign,
    Unreadable
}

[JsonConverter(typeof(JsonStringEnumConverter<ChangeAction>))]
public enum ChangeAction
{
    CreateFile,
    AddEntry,
    UpdateEntry,
    RemoveEntry,
    DeleteFile,
    None,
    Skip,
    Create,
    Add,
    Update,
    Remove,
    Delete,
    UpToDate,
    Unchanged,
    Absent,
    Foreign,
    Unreadable
}

/// <summary>
///     Providers report the detection source via flags; service enforces controlled values.
/// </summary>
public static class AgentSources
{
    public const string Flag = "flag";
    public const string Env = "env";
    public const string Mcp = "mcp";
    public const string Guess = "guess";
}
