using System.Text.Json.Nodes;

namespace Valbera.CLI.Mcp;

/// <summary>One tool of <c>lordaza mcp</c>: what tools/list says of it, and what tools/call runs.</summary>
public sealed class McpTool
{
    public required string Name { get; init; }
    public string? Title { get; init; }
    public string? Description { get; init; }
    public required JsonObject InputSchema { get; init; }
    public JsonObject? Annotations { get; init; }

    /// <summary>Runs the tool on its arguments.</summary>
    public required Func<JsonObject, McpCallContext, CancellationToken, Task<McpToolResult>> Run { get; init; }

    /// <summary>The tool as tools/list lists it.</summary>
    public JsonObject Describe()
    {
        var tool = new JsonObject { ["name"] = Name };
        if (Title is not null) tool["title"] = Title;
        if (Description is not null) tool["description"] = Description;
        tool["inputSchema"] = InputSchema.DeepClone();
        if (Annotations is not null) tool["annotations"] = Annotations.DeepClone();
        return tool;
    }
}

/// <summary>What a tool call answers: the CLI's document as the structured result, and a line of text for the model.</summary>
public sealed class McpToolResult
{
    public JsonObject Structured { get; init; } = new();
    public string? Summary { get; init; }
    public bool IsError { get; init; }

    public static McpToolResult Success(JsonObject structured, string? summary) => new() { Structured = structured, Summary = summary };

    /// <summary>A failed call, shaped like the CLI's own error document.</summary>
    public static McpToolResult Failure(string code, string message, string? forUser = null, string? hint = null, string? url = null, string? next = null, int? exitCode = null)
    {
        var error = new JsonObject { ["code"] = code, ["message"] = message };
        if (forUser is not null) error["forUser"] = forUser;
        if (hint is not null) error["hint"] = hint;
        if (url is not null) error["url"] = url;
        if (next is not null) error["next"] = next;
        var document = new JsonObject { ["schemaVersion"] = 1, ["status"] = "error", ["error"] = error };
        if (exitCode is not null) document["exitCode"] = exitCode;
        return new() { Structured = document, Summary = forUser is null ? message : message + "\n" + forUser, IsError = true };
    }

    /// <summary>The result of tools/call.</summary>
    public JsonObject ToJson() => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = Summary ?? Structured.ToJsonString() }),
        ["structuredContent"] = Structured.DeepClone(),
        ["isError"] = IsError
    };
}

/// <summary>What a tool call knows of its caller: the client's name, and where progress goes when the client asked for it.</summary>
public sealed class McpCallContext
{
    /// <summary>The client's name from initialize, e.g. "claude-code".</summary>
    public string? ClientName { get; init; }

    /// <summary>Reports progress, total and a message; null when the call carried no progress token.</summary>
    public Action<double, double, string>? Progress { get; init; }
}

/// <summary>A tool's arguments are missing or of the wrong kind; the call gets an invalid-params error.</summary>
public sealed class McpArgumentException(string message, string? hint = null) : Exception(message)
{
    public string? Hint { get; } = hint;
}
