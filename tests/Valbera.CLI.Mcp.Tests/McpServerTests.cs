/*
 * Exercises the lordaza MCP server over newline-delimited JSON-RPC. ServeAsync writes the requests
 * into an input stream, runs the loop from McpCommand.Create until that stream ends, and collects
 * the answers by id. The tests check the initialize and tools/list answers, a detect_file call,
 * and the errors for bad arguments. A direct CliProcessRunner run checks that its JSON output
 * names the mcp surface.
 */
using System.Text;
using System.Text.Json.Nodes;
using Valbera.CLI.Mcp;

namespace Valbera.CLI.Mcp.Tests;

/// <summary><c>lordaza mcp</c> as McpCommand builds it: the server's stdio loop on streams handed in, its tools running the CLI in-process.</summary>
public class McpServerTests
{
    // Sends the requests, one per line, until the input ends; gives the answers by id.
    private static async Task<Dictionary<int, JsonObject>> ServeAsync(params string[] requests)
    {
        // Each request goes on its own line. Once the stream is read to the end, the loop returns.
        var input = new MemoryStream(Encoding.UTF8.GetBytes(string.Concat(requests.Select(r => r + "\n"))));
        var output = new MemoryStream();
        // TextWriter.Null discards whatever is written to it, so only the protocol stream is
        // examined.
        await McpCommand.Create(new CliProcessRunner(), TextWriter.Null).RunAsync(input, output, CancellationToken.None);

        // Empty pieces after the trailing newline are dropped. A line that is not a JSON object,
        // or a repeated id, makes this throw.
        return Encoding.UTF8.GetString(output.ToArray())
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => (JsonObject)JsonNode.Parse(line)!)
            .ToDictionary(answer => (int)answer["id"]!);
    }

    [Fact]
    public async Task ToolsListAndADetectFileCallAreAnsweredOverStdio()
    {
        // The file gets a unique temporary name and is deleted in finally, even when an assertion
        // fails.
        var png = Path.Combine(Path.GetTempPath(), $"mcp-{Guid.NewGuid():N}.png");
        // detect_file must report these eight bytes with the id png.
        await File.WriteAllBytesAsync(png, [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        try
        {
            // The request is built as a JsonObject so the path is escaped when serialised. A raw
            // string literal would break on the backslashes of Windows paths.
            var call = new JsonObject
            {
                ["jsonrpc"] = "2.0", ["id"] = 3, ["method"] = "tools/call",
                ["params"] = new JsonObject { ["name"] = "detect_file", ["arguments"] = new JsonObject { ["paths"] = new JsonArray(png) } }
            };
            var answers = await ServeAsync(
                """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","clientInfo":{"name":"test"}}}""",
                """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
                """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
                call.ToJsonString());

            // Four requests produce three answers, because the notification gets none.
            Assert.Equal(3, answers.Count);
            Assert.Equal("lordaza", (string?)answers[1]["result"]!["serverInfo"]!["name"]);
            var tools = answers[2]["result"]!["tools"]!.AsArray().Select(t => (string?)t!["name"]);
            // Both the tool names and their order are checked.
            Assert.Equal(["detect_file", "list_skills", "describe_skill", "convert", "account_status", "account_upgrade"], tools);

            var result = answers[3]["result"]!;
            Assert.False((bool)result["isError"]!);
            var detection = result["structuredContent"]!["detections"]![0]!;
            Assert.Equal(png, (string?)detection["path"]);
            Assert.Equal("png", (string?)detection["id"]);
            Assert.Equal("1 of 1 file(s) recognised.", (string?)result["content"]![0]!["text"]);
        }
        finally
        {
            File.Delete(png);
        }
    }

    [Fact]
    public async Task ACallWithoutItsRequiredArgumentGetsInvalidParams()
    {
        var answers = await ServeAsync(
            """{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"detect_file","arguments":{"recursive":true}}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"convert","arguments":{"paths":["a.png"],"command":"-o /etc"}}}""");

        // -32602 is JSON-RPC's invalid-params code. The missing paths argument gets a message that
        // names it.
        Assert.Equal(-32602, (int)answers[1]["error"]!["code"]!);
        Assert.Equal("paths is required (at least one path).", (string?)answers[1]["error"]!["message"]);
        // A command that would be read as an option never reaches the CLI.
        Assert.Equal(-32602, (int)answers[2]["error"]!["code"]!);
        // The error for the command starting with a dash carries a hint in error.data.
        Assert.NotNull(answers[2]["error"]!["data"]!["hint"]);
    }

    [Fact]
    public async Task ToolsRunTheCliOnTheMcpSurface()
    {
        // Runs the CLI in-process as a tool call would, with the calling client's name in the
        // context and null as the third argument.
        var run = await new CliProcessRunner().RunAsync(["version", "--json"], new McpCallContext { ClientName = "claude-code" }, null, CancellationToken.None);

        Assert.Equal(0, run.ExitCode);
        var document = JsonNode.Parse(run.Stdout)!;
        // version's JSON output names the surface it ran on.
        Assert.Equal("mcp", (string?)document["surface"]);
    }
}
