using System;
using System.Collections.Generic;
using System.CommandLine;
using System.IO;
using Valbera.CLI;
using Valbera.Core;
using Valbera.Core.Agents;

namespace Valbera.CLI.Mcp;

/// <summary>
/// Runs Valbera as a local Model Context Protocol server on standard input and output.
///
/// Other CLI commands write human output to standard output. A stdio MCP server must own standard output
/// so it can exchange JSON-RPC messages with the client. The command therefore redirects console output to
/// standard error before creating the server. CLI commands executed by tools keep their own
/// captured process output, so the tool responses are not polluted by the replacement.
/// </summary>
public sealed class McpCommand : ICliCommand
{
    public const string Name = "mcp";

    public Command Create(CliHost host)
    {
        var command = new Command(Name, "Run Valbera as a local MCP server on stdio (for agents that use MCP servers)");
        host.SetAction(command, async context =>
        {
            var stdout = Console.OpenStandardOutput();
            var protocolOut = Console.Error;
            // Sends console output to standard error. Standard output was opened as a raw stream
            // first, so the server alone writes to it.
            Console.SetOut(protocolOut);
            // Redirects the CLI's own writer as well, so status text from this process cannot
            // corrupt the JSON-RPC stream.
            CliConsole.Out = protocolOut;

            var server = Create(new CliProcessRunner(), protocolOut);
            // Serves requests until the input ends or the command is cancelled. The exit code is
            // then 0.
            await server.RunAsync(Console.OpenStandardInput(), stdout, context.CancellationToken);
            return 0;
        });
        return command;
    }

    /// <summary>
    /// Separate from the command action so a server can be built with any runner and log writer.
    /// </summary>
    public static McpServer Create(ICliRunner cli, TextWriter log)
    {
        var tools = new McpToolSet(cli);
        return new McpServer(
            tools,
            CoreUtils.GetApplicationVersion()?.ToString(),
            () => AgentReadme.McpInstructions(null),
            log
        );
    }

    public IReadOnlyList<string> Examples { get; } =
    [
        $"lordaza {Name}",
        "npx -y @modelcontextprotocol/inspector --cli lordaza mcp --method tools/list",
    ];
}
