using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Valbera.Core.Agents;

/// <summary>
/// A path sharded by OS. A null property means the agent doesn't exist on that OS.
/// </summary>
public sealed record AgentPath(string Windows, string MacOs, string Linux)
{
    /// <summary>Same path on every OS.</summary>
    public static AgentPath All(string path) => new(path, path, path);

    /// <summary>Platform-correct path for the given <see cref="AgentOs"/>, or null if unsupported.</summary>
    public string For(AgentOs os) => os switch
    {
        AgentOs.Windows => Windows,
        AgentOs.MacOs => MacOs,
        _ => Linux
    };
}

/// <summary>
/// One entry in the agent catalog: how to detect it, what to write, and the shape of the per-agent MCP
/// config file.
/// </summary>
public sealed record AgentDefinition
{
    /// <summary>Stable agent id, e.g. <c>claude</c>, <c>cursor</c>, <c>codex</c>.</summary>
    public string Id { get; init; }

    /// <summary>Human-readable name for prompts, e.g. <c>Claude Code</c>, <c>OpenAI Codex</c>.</summary>
    public string DisplayName { get; init; }

    /// <summary>
    /// Paths whose presence (file or directory) means the agent is installed, per OS.
    /// </summary>
    public IReadOnlyList<AgentPath> DetectPaths { get; init; } = Array.Empty<AgentPath>();

    /// <summary>The Skill file written when an agent has the <see cref="AgentIntegrationKind.Skill"/> kind chosen.</summary>
    public AgentPath SkillFile { get; init; }

    /// <summary>Every MCP config file the agent reads. Empty if none.</summary>
    public IReadOnlyList<AgentPath> McpFiles { get; init; } = Array.Empty<AgentPath>();

    /// <summary>How the per-agent MCP config file is shaped.</summary>
    public McpEntryStyle McpStyle { get; init; }

    /// <summary>Kind that gets pre-selected in the prompt when the user accepts the recommended defaults.</summary>
    public AgentIntegrationKind DefaultKind { get; init; }

    /// <summary>True when the client must be restarted before the new integration takes effect.</summary>
    public bool RestartNeeded { get; init; }

    /// <summary>Process names used to detect "agent is currently running" when a restart is needed.</summary>
    public IReadOnlyList<string> ProcessNames { get; init; } = Array.Empty<string>();

    /// <summary>Where the catalog entry lives: <c>"builtin"</c> (Content\Agents) or a user-supplied path.</summary>
    public string Source { get; init; } = "builtin";

    /// <summary>True when a <see cref="SkillFile"/> is set.</summary>
    public bool SupportsSkill => SkillFile != null;

    /// <summary>True when at least one entry is listed in <see cref="McpFiles"/>.</summary>
    public bool SupportsMcp => McpFiles.Count > 0;

    /// <summary>Kinds the agent supports, in display-priority order (Skill before Mcp).</summary>
    public IReadOnlyList<AgentIntegrationKind> SupportedKinds
        => new[] { SupportsSkill ? AgentIntegrationKind.Skill : (AgentIntegrationKind?)null,
                   SupportsMcp ? AgentIntegrationKind.Mcp : (AgentIntegrationKind?)null }
            .Where(k => k.HasValue).Select(k => k.Value).ToList();

    /// <summary>True if any detect path resolves on the named OS - the catalog's "is this agent present?" check.</summary>
    public bool ExistsOn(AgentOs os) => DetectPaths.Any(p => p.For(os) != null);
}

/// <summary>
/// The AI agents Valbera knows how to add itself to: where each keeps its skills and MCP servers.
/// Paths start with <c>~/</c> or <c>%APPDATA%/</c> (see <see cref="AgentEnvironment.Resolve"/>).
/// </summary>
public static class AgentCatalog
{
    public static IReadOnlyList<AgentDefinition> All { get; } =
    [
        new()
        {
            Id = "claude-code", DisplayName = "Claude Code",
            DetectPaths = [AgentPath.All("~/.claude"), AgentPath.All("~/.claude.json")],
            SkillFile = AgentPath.All("~/.claude/skills/valbera/SKILL.md"),
            McpFiles = [AgentPath.All("~/.claude.json")], McpStyle = McpEntryStyle.McpServersStdio,
            DefaultKind = AgentIntegrationKind.Skill, ProcessNames = ["claude"]
        },
        new()
        {
            Id = "codex", DisplayName = "OpenAI Codex",
            DetectPaths = [AgentPath.All("~/.codex")],
            SkillFile = AgentPath.All("~/.codex/skills/valbera/SKILL.md"),
            McpFiles = [AgentPath.All("~/.codex/config.toml")], McpStyle = McpEntryStyle.CodexToml,
            DefaultKind = AgentIntegrationKind.Skill, ProcessNames = ["codex"]
        },
        new()
        {
            Id = "claude-desktop", DisplayName = "Claude Desktop",
            DetectPaths = [new AgentPath("%APPDATA%/Claude", "%APPDATA%/Claude", null)],
            McpFiles = [new AgentPath("%APPDATA%/Claude/claude_desktop_config.json", "%APPDATA%/Claude/claude_desktop_config.json", null)],
            McpStyle = McpEntryStyle.McpServers, DefaultKind = AgentIntegrationKind.Mcp,
            RestartNeeded = true, ProcessNames = ["Claude"]
        },
        new()
        {
            Id = "cursor", DisplayName = "Cursor",
            DetectPaths = [AgentPath.All("~/.cursor")],
            McpFiles = [AgentPath.All("~/.cursor/mcp.json")], McpStyle = McpEntryStyle.McpServers,
            DefaultKind = AgentIntegrationKind.Mcp, RestartNeeded = true, ProcessNames = ["Cursor", "cursor"]
        },
        new()
        {
            Id = "gemini-cli", DisplayName = "Gemini CLI",
            DetectPaths = [AgentPath.All("~/.gemini")],
            McpFiles = [AgentPath.All("~/.gemini/settings.json")], McpStyle = McpEntryStyle.McpServers,
            DefaultKind = AgentIntegrationKind.Mcp, ProcessNames = ["gemini"]
        },
        new()
        {
            Id = "copilot", DisplayName = "GitHub Copilot CLI",
            DetectPaths = [AgentPath.All("~/.copilot")],
            McpFiles = [AgentPath.All("~/.copilot/mcp-config.json")], McpStyle = McpEntryStyle.CopilotLocal,
            DefaultKind = AgentIntegrationKind.Mcp, ProcessNames = ["copilot"]
        },
        new()
        {
            Id = "vscode", DisplayName = "VS Code",
            DetectPaths = [new AgentPath("%APPDATA%/Code/User", "%APPDATA%/Code/User", "%APPDATA%/Code/User")],
            McpFiles = [new AgentPath("%APPDATA%/Code/User/mcp.json", "%APPDATA%/Code/User/mcp.json", "%APPDATA%/Code/User/mcp.json")],
            McpStyle = McpEntryStyle.VsCodeServers, DefaultKind = AgentIntegrationKind.Mcp, ProcessNames = ["Code", "code"]
        },
        new()
        {
            Id = "opencode", DisplayName = "opencode",
            DetectPaths = [AgentPath.All("~/.config/opencode")],
            McpFiles = [AgentPath.All("~/.config/opencode/opencode.json")], McpStyle = McpEntryStyle.Opencode,
            DefaultKind = AgentIntegrationKind.Mcp, ProcessNames = ["opencode"]
        },
    ];

    /// <summary>The agent with this id (any case), or null.</summary>
    public static AgentDefinition Find(string id) =>
        All.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
}
