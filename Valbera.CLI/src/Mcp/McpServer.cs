/*
 * Reads one message per input line and dispatches it through HandleAsync. Answers go back through
 * SendAsync, one line each. Tool calls are started without being awaited and gathered in a list,
 * so a long call does not hold up ping or tools/list. RunAsync awaits the list once input ends.
 * The client name taken from initialize is kept in a field and handed to every later tool call.
 * All writes, answers and progress notifications alike, pass through one semaphore, so messages
 * from concurrent calls never mix on a line.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valbera.CLI.Mcp;

/// <summary>
/// A Model Context Protocol server over stdio: one JSON-RPC 2.0 message per line on the input, one per
/// line on the output. It answers initialize, ping, tools/list and tools/call, and sends
/// notifications/progress for a call that carries a progress token.
/// </summary>
public sealed class McpServer(McpToolSet tools, string? version, Func<string?> instructions, TextWriter log)
{
    /// <summary>The protocol versions this server speaks, newest first.</summary>
    public static readonly string[] ProtocolVersions = ["2025-06-18", "2025-03-26", "2024-11-05"];

    /// <summary>
    /// Held for each whole write, so two concurrent senders cannot interleave bytes of their
    /// messages.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);
    /// <summary>
    /// Replaced by RunAsync before the first send; until then anything sent is discarded.
    /// </summary>
    private Stream _output = Stream.Null;
    private string? _client;

    /// <summary>Serves the messages on input until it ends or ct is cancelled.</summary>
    public async Task RunAsync(Stream input, Stream output, CancellationToken ct)
    {
        _output = output;
        var calls = new List<Task>();
        using var reader = new StreamReader(input, new UTF8Encoding(false));

        // The loop ends when ReadLineAsync returns null at the end of input, or when ct is
        // cancelled.
        while (!ct.IsCancellationRequested && await reader.ReadLineAsync(ct) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            JsonObject? message;
            try
            {
                // Valid JSON that is not an object, such as an array or a number, becomes null
                // through the cast and gets the invalid-request answer below rather than a parse
                // error.
                message = JsonNode.Parse(line) as JsonObject;
            }
            catch (JsonException e)
            {
                // The id cannot be read from a line that did not parse, so the error carries a
                // null id.
                await SendAsync(Error(null, -32700, "Parse error: " + e.Message), ct);
                continue;
            }

            if (message is null)
            {
                await SendAsync(Error(null, -32600, "Invalid request: a message is one JSON object."), ct);
                continue;
            }

            // A tool call can take minutes, so it runs beside the loop; everything else is answered at once.
            if (Text(message["method"]) == "tools/call" && message["id"] is not null)
                calls.Add(HandleAsync(message, ct));
            else
                await HandleAsync(message, ct);
        }

        // Outstanding tool calls are awaited so their answers are written before RunAsync returns.
        await Task.WhenAll(calls);
    }

    private async Task HandleAsync(JsonObject message, CancellationToken ct)
    {
        // Cloned because a JsonNode can have only one parent, and the id is placed into the
        // response object.
        var id = message["id"]?.DeepClone();
        var method = Text(message["method"]);
        var parameters = message["params"] as JsonObject ?? new JsonObject();

        // A notification (no id) gets no answer, and neither does a response from the client.
        if (id is null || method is null) return;

        try
        {
            // An unrecognised method gives null here, which becomes the -32601 error below.
            var result = method switch
            {
                "initialize" => Initialize(parameters),
                "ping" => new JsonObject(),
                "tools/list" => new JsonObject { ["tools"] = tools.Describe() },
                "tools/call" => await CallAsync(parameters, ct),
                _ => null
            };
            await SendAsync(result is null
                ? Error(id, -32601, $"Method not found: {method}")
                : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }, ct);
        }
        catch (McpArgumentException e)
        {
            // -32602 is JSON-RPC's invalid-params code; the hint, when present, goes into
            // error.data.
            await SendAsync(Error(id, -32602, e.Message, e.Hint), ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets a cancellation caused by ct pass unanswered. Any other exception is
            // logged and answered with -32603, including an OperationCanceledException raised
            // while ct is not cancelled.
            log.WriteLine($"lordaza mcp: {method} failed: {e}");
            await SendAsync(Error(id, -32603, e.Message), ct);
        }
    }

    private JsonObject Initialize(JsonObject parameters)
    {
        // Overwritten by each initialize, and read by every tool call that starts afterwards.
        _client = Text(parameters["clientInfo"]?["name"]);
        var asked = Text(parameters["protocolVersion"]);
        // The client's version is echoed back when this server speaks it, otherwise the newest is
        // offered: "2024-11-05" stays "2024-11-05", and an unknown version gets "2025-06-18".
        var result = new JsonObject
        {
            ["protocolVersion"] = ProtocolVersions.Contains(asked) ? asked : ProtocolVersions[0],
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
            ["serverInfo"] = new JsonObject { ["name"] = "lordaza", ["title"] = "Valbera", ["version"] = version ?? "0.0.0" }
        };
        // The delegate is asked again at each initialize; the key is left out when it returns
        // null.
        if (instructions() is { } text) result["instructions"] = text;
        return result;
    }

    private async Task<JsonObject> CallAsync(JsonObject parameters, CancellationToken ct)
    {
        var name = Text(parameters["name"]) ?? throw new McpArgumentException("params.name is required.");
        var tool = tools.Find(name) ?? throw new McpArgumentException($"Unknown tool: {name}.", "tools/list gives the tools.");
        // Cloned so the tool can change its arguments without altering the received message.
        var arguments = parameters["arguments"] switch
        {
            null => new JsonObject(),
            JsonObject o => (JsonObject)o.DeepClone(),
            _ => throw new McpArgumentException("params.arguments must be an object.")
        };

        // Cloned again for each notification, since every JsonObject needs its own node.
        var token = parameters["_meta"]?["progressToken"]?.DeepClone();
        var context = new McpCallContext
        {
            ClientName = _client,
            Progress = token is null ? null : (progress, total, text) => _ = SendAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "notifications/progress",
                ["params"] = new JsonObject { ["progressToken"] = token.DeepClone(), ["progress"] = progress, ["total"] = total, ["message"] = text }
            }, ct)
        };

        log.WriteLine($"lordaza mcp: {name}");
        return (await tool.Run(arguments, context, ct)).ToJson();
    }

    private async Task SendAsync(JsonObject message, CancellationToken ct)
    {
        // ToJsonString writes compact JSON and escapes control characters in strings, so the
        // trailing newline is the only line break.
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        await _write.WaitAsync(ct);
        try
        {
            await _output.WriteAsync(bytes, ct);
            await _output.FlushAsync(ct);
        }
        finally
        {
            _write.Release();
        }
    }

    /// <summary>
    /// The id may be null, as after a parse error, and is then written as JSON null.
    /// </summary>
    private static JsonObject Error(JsonNode? id, int code, string message, string? hint = null)
    {
        var error = new JsonObject { ["code"] = code, ["message"] = message };
        if (hint is not null) error["data"] = new JsonObject { ["hint"] = hint };
        return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = error };
    }

    /// <summary>
    /// Anything but a JSON string gives null, so a numeric method name counts as missing and gets
    /// no answer.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
