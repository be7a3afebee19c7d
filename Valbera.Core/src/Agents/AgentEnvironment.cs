using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Valbera.Core.Agents;

/// <summary>
/// The computer the agent commands look at: its OS, the user's home and application-data folders,
/// where Valbera keeps its record of what it installed, and how to tell whether a program runs.
/// Catalog paths start with <c>~/</c> (the home folder) or <c>%APPDATA%/</c> (the application-data
/// folder) and use forward slashes.
/// </summary>
public sealed class AgentEnvironment
{
    public AgentOs Os { get; init; }
    public string Home { get; init; }

    /// <summary>%APPDATA% on Windows, ~/Library/Application Support on macOS, ~/.config on Linux.</summary>
    public string AppData { get; init; }

    /// <summary>agents.json: what the installer changed, so removal undoes only that. Null records nothing.</summary>
    public string ManifestFile { get; init; }

    /// <summary>True when a process of the given name is running.</summary>
    public Func<string, bool> IsProcessRunning { get; init; } = _ => false;

    public static AgentOs CurrentOs =>
        OperatingSystem.IsWindows() ? AgentOs.Windows : OperatingSystem.IsMacOS() ? AgentOs.MacOs : AgentOs.Linux;

    /// <summary>This computer and this user.</summary>
    public static AgentEnvironment Current()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new AgentEnvironment
        {
            Os = CurrentOs,
            Home = home,
            AppData = CurrentOs == AgentOs.MacOs
                ? Path.Combine(home, "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ManifestFile = Path.Combine(CoreUtils.GetUserAppDataPath(), "agents.json"),
            IsProcessRunning = name =>
            {
                var processes = Process.GetProcessesByName(name);
                foreach (var p in processes) p.Dispose();
                return processes.Length > 0;
            }
        };
    }

    /// <summary>A catalog path on this computer, or null when the agent has none on this OS.</summary>
    public string Resolve(AgentPath path)
    {
        var value = path?.For(Os);
        if (value == null) return null;
        var (root, rest) = value.StartsWith("~/") ? (Home, value[2..])
            : value.StartsWith("%APPDATA%/") ? (AppData, value["%APPDATA%/".Length..])
            : (null, value);
        var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return root == null ? Path.Combine(parts) : Path.Combine(parts.Prepend(root).ToArray());
    }

    /// <summary>Where the agent's Valbera skill goes, or null when it takes no skill.</summary>
    public string SkillFile(AgentDefinition agent) => Resolve(agent.SkillFile);

    /// <summary>The MCP config files the agent reads on this computer.</summary>
    public IReadOnlyList<string> McpFiles(AgentDefinition agent) =>
        agent.McpFiles.Select(Resolve).Where(f => f != null).ToList();

    /// <summary>True when one of the agent's processes runs.</summary>
    public bool IsRunning(AgentDefinition agent) => agent.ProcessNames.Any(IsProcessRunning);
}
