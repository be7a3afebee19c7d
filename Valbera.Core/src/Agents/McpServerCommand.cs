using System;
using System.Collections.Generic;
using System.IO;

namespace Valbera.Core.Agents;

/// <summary>
/// The command line an agent starts Valbera's MCP server with.
/// </summary>
public sealed record McpServerCommand(string Command, IReadOnlyList<string> Args)
{
    /// <summary>The name the command line is installed under.</summary>
    public const string CliName = "lordaza";

    /// <summary>
    /// The server for a CLI at <paramref name="exe"/>. An npm install is reached through the
    /// launcher npm puts on the PATH, which stays put when npm updates the package; on Windows that
    /// launcher is a .cmd, started through cmd.
    /// </summary>
    public static McpServerCommand For(string exe, string channel, AgentOs os) => channel switch
    {
        "npm" when os == AgentOs.Windows => new("cmd", ["/c", CliName, "mcp"]),
        "npm" => new(CliName, ["mcp"]),
        _ => new(exe, ["mcp"])
    };

    /// <summary>
    /// The server for the CLI shipped with the desktop app in <paramref name="baseDirectory"/>. An
    /// AppImage moves whenever it is updated, so there the command is the link in ~/.local/bin
    /// (see <see cref="LinuxCliLink"/>).
    /// </summary>
    public static McpServerCommand ForDesktopApp(string baseDirectory, AgentOs os, string home)
    {
        if (os == AgentOs.Linux && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE")))
            return new(LinuxCliLink.LinkPath(home), ["mcp"]);
        return new(Path.Combine(baseDirectory, os == AgentOs.Windows ? CliName + ".exe" : CliName), ["mcp"]);
    }
}
