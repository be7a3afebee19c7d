/*
 * Exposes the Valbera CLI as a fixed set of MCP tools, each holding a JSON Schema for its
 * arguments and a Run delegate. A call reads and checks the JSON arguments with the argument
 * readers and builds a CLI argument list, usually ending in --json. That list runs through the
 * injected ICliRunner, and FromDocument maps the stdout document onto a success or failure result.
 * The tool list is built lazily and shared by Tools, Find and Describe. Input and output paths are
 * made absolute with FullPath before the CLI sees them.
 */
namespace Valbera.CLI.Mcp;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>The tools <c>lordaza mcp</c> exposes.</summary>
/// <remarks>
/// Every tool runs the CLI in-process with --json and returns its document verbatim as the
/// structured result. Skills that send files elsewhere (HTTP post, email, print) are not offered.
/// </remarks>
public sealed class McpToolSet(ICliRunner cli)
{
    /// <summary>Bump when a tool's schema changes incompatibly.</summary>
    public const int ToolsVersion = 1;

    /// <summary>
    /// Every tool action calls this runner with the argument list, the call context, an optional
    /// per-line progress callback and the cancellation token.
    /// </summary>
    private readonly ICliRunner _cli = cli;

    // Built on first use: the tools' actions call this instance's methods, which a field initializer cannot.
    private List<McpTool> _tools => field ??=
    [
        new()
        {
            // Find matches tool names with exact, case-sensitive equality, so renaming a tool
            // changes what clients must call.
            Name = "detect_file",
            Title = "Detect File Type",
            Description = "The file type Valbera decides for each file (id, name, how it was decided, the skills page). Reads the files only; no network.",
            InputSchema = Schema(new JsonObject
            {
                ["paths"] = StringArray("Files, folders or patterns (*.png). Absolute paths are safest."),
                ["recursive"] = Bool("With a folder or pattern, include subfolders."),
                ["noExtension"] = Bool("Decide by content only, as if the file had no extension.")
            }, "paths"),
            Annotations = ReadOnly(),
            Run = (a, context, ct) => DetectAsync(a, context, ct)
        },
        new()
        {
            Name = "list_skills",
            Title = "List Skills",
            Description = "The commands Valbera offers for a file (e.g. \"convert to jpg\"), with whether each runs locally or in the cloud. Use one of these as convert's command.",
            InputSchema = Schema(new JsonObject
            {
                ["path"] = Str("A file of the type to list skills for.")
            }, "path"),
            Annotations = ReadOnly(openWorld: true),
            Run = (a, context, ct) => PassThroughAsync(["skills", "-i", FullPath(Required(a, "path"))], context, ct)
        },
        new()
        {
            Name = "describe_skill",
            Title = "Describe Skill",
            Description = "The parameters of one command for a file: names, types, defaults, minimum/maximum and allowed values. Pass them to convert as parameters.",
            InputSchema = Schema(new JsonObject
            {
                ["command"] = Str("A command from list_skills, e.g. \"resize\"."),
                ["path"] = Str("A file of the type the command is for.")
            }, "command", "path"),
            Annotations = ReadOnly(openWorld: true),
            Run = (a, context, ct) => PassThroughAsync(
                ["skills", "describe", CommandArgument(a, required: true), "-i", FullPath(Required(a, "path"))], context, ct)
        },
        new()
        {
            Name = "convert",
            Title = "Convert Files",
            Description = "Runs a Valbera command (or a recipe file) on files and returns every output file as an absolute path. Outputs never overwrite existing files unless overwrite is true. Local skills run on this computer. Set cloud to Disallowed to refuse skills that run on Valbera's servers. Skills that send files elsewhere (HTTP post, email, print) are not available here.",
            InputSchema = Schema(new JsonObject
            {
                ["paths"] = StringArray("Input files or patterns. Absolute paths are safest."),
                ["command"] = Str("What to do, e.g. \"convert to jpg\" or \"resize to 50% and convert to webp\" (from list_skills)."),
                ["recipe"] = Str("Instead of command: the path of a Valbera recipe file."),
                ["parameters"] = new JsonObject
                {
                    ["type"] = "object",
                    ["description"] = "Skill parameters by name, from describe_skill, e.g. {\"Width\": 800}.",
                    ["additionalProperties"] = true
                },
                ["outputDir"] = Str("Folder for the outputs (created if missing). Default: next to each input."),
                ["overwrite"] = Bool("Destructive: replaces existing files with the same name (default false: a number is added)."),
                ["recursive"] = Bool("With a pattern, include subfolders."),
                // Disallowed by default, so every output stays local unless the caller opts in.
                ["cloud"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("Disallowed", "Allowed", "Forced"),
                    ["description"] = "Disallowed refuses skills that run on Valbera's servers, so the files stay on this computer; Allowed sends the files there for this run: only when the person agrees. Forced only when the person asks for it. Default Disallowed."
                },
                ["dryRun"] = Bool("Only show which skill(s) would run, with which parameters; runs and costs nothing."),
                ["timeoutSeconds"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["minimum"] = 1,
                    ["description"] = "Stop after this many seconds (outputs of unfinished jobs are removed)."
                }
            }, "paths"),
            Annotations = new JsonObject
            {
                ["readOnlyHint"] = false,
                ["destructiveHint"] = true,
                ["idempotentHint"] = false,
                ["openWorldHint"] = true
            },
            Run = (a, context, ct) => ConvertAsync(a, context, ct)
        },
        new()
        {
            Name = "account_status",
            Title = "Account Status",
            Description = "The Valbera plan on this computer, how many free command-line runs are left, and the upgrade link.",
            InputSchema = Schema(new JsonObject()),
            Annotations = ReadOnly(openWorld: true),
            Run = (a, context, ct) => AccountStatusAsync(a, context, ct)
        },
        new()
        {
            Name = "account_upgrade",
            Title = "Upgrade Account",
            Description = "A link for the person to buy a Valbera plan for this install. Show it to the person; never open or pay it yourself.",
            InputSchema = Schema(new JsonObject
            {
                ["wait"] = Bool("Wait (up to a few minutes) until the purchase is done, then return the new plan.")
            }),
            Annotations = new JsonObject
            {
                ["readOnlyHint"] = true,
                ["openWorldHint"] = true
            },
            Run = (a, context, ct) => AccountUpgradeAsync(a, context, ct)
        }
    ];

    /// <summary>
    /// Read-only view of the lazily built list; the first read of Tools, Find or Describe builds
    /// it.
    /// </summary>
    public IReadOnlyList<McpTool> Tools => _tools;

    /// <summary>
    /// Returns null when no tool has exactly this name.
    /// </summary>
    public McpTool? Find(string name) => _tools.FirstOrDefault(t => t.Name == name);

    /// <summary>
    /// One element per tool, in declaration order; the cast to JsonNode? gives the JsonArray
    /// constructor an array of nodes.
    /// </summary>
    public JsonArray Describe() => new(_tools.Select(t => (JsonNode?)t.Describe()).ToArray());

    // paths arrive as an array of strings; relative paths resolve against the server's working
    // directory, so absolute paths are safest.
    private async Task<McpToolResult> DetectAsync(JsonObject a, McpCallContext context, CancellationToken ct)
    {
        // StringList rejects a missing or empty list, then each path is resolved to an absolute
        // one before it reaches the CLI.
        var paths = StringList(a, "paths", required: true).Select(FullPath).ToList();
        var cliArgs = new List<string> { "detect" };
        cliArgs.AddRange(paths);
        if (Flag(a, "recursive")) cliArgs.Add("-r");
        if (Flag(a, "noExtension")) cliArgs.Add("--no-extension");
        // The subcommand comes first, then the paths, then the flags, and --json last, so stdout
        // carries the JSON document parsed below.
        cliArgs.Add("--json");

        var run = await _cli.RunAsync(cliArgs, context, onProgress: null, ct);
        // An array document (several inputs) is wrapped as detections;
        // an object document passes through untouched.
        if (TryParse(run.Stdout) is JsonArray array)
        {
            // Counts the detections that carry an id: three objects, one without id, give "2 of 3
            // file(s) recognised."; non-object elements count toward the total but never as
            // recognised.
            var recognised = array.OfType<JsonObject>().Count(d => d["id"] is not null);
            return McpToolResult.Success(
                new JsonObject { ["schemaVersion"] = 1, ["detections"] = array },
                $"{recognised} of {array.Count} file(s) recognised.");
        }
        // An object document goes through FromDocument, so status "error" still becomes a failure;
        // blank or non-JSON stdout becomes a UsageError whatever the exit code.
        return TryParse(run.Stdout) is JsonObject
            ? FromDocument(run, _ => null)
            : McpToolResult.Failure("UsageError", LastLines(run.Stderr) ?? "Nothing to detect.",
                hint: "Pass existing files, folders or patterns.", exitCode: run.ExitCode);
    }

    // Outputs come back as absolute paths in the structured result.
    private async Task<McpToolResult> ConvertAsync(JsonObject a, McpCallContext context, CancellationToken ct)
    {
        // paths may be an array or a bare string; blank array entries are dropped.
        var paths = StringList(a, "paths", required: true);
        var command = CommandArgument(a, required: false);
        var recipe = Optional(a, "recipe");
        // When both are given, command is used and recipe is ignored.
        if (command is null && recipe is null)
            throw new McpArgumentException("Pass command (or recipe).", "list_skills gives the commands for a file.");

        var cliArgs = new List<string>();
        // Each input gets its own -i option: two paths give -i A -i B.
        foreach (var p in paths) cliArgs.AddRange(["-i", FullPath(p)]);
        if (command is not null) cliArgs.AddRange(["-c", command]);
        else cliArgs.AddRange(["--recipe", FullPath(recipe!)]);

        // Parameters go to the CLI as one compact JSON string; an empty object adds nothing, JSON
        // null is accepted as absent, and an array, number or string is rejected.
        if (a["parameters"] is JsonObject parameters && parameters.Count > 0)
            cliArgs.AddRange(["--parameters-json", parameters.ToJsonString()]);
        else if (a["parameters"] is not null && a["parameters"] is not JsonObject)
            throw new McpArgumentException("parameters must be an object of name: value.");

        var outputDir = Optional(a, "outputDir");
        // Path.GetFullPath keeps a trailing separator, so it is stripped here: "out/" is passed as
        // the absolute folder with no trailing slash.
        if (outputDir is not null) cliArgs.AddRange(["--output-dir", FullPath(outputDir).TrimEnd('\\', '/')]);
        if (Flag(a, "overwrite")) cliArgs.Add("--overwrite");
        if (Flag(a, "recursive")) cliArgs.Add("-r");
        // Disallowed by default: nothing leaves this computer unless the caller asks for it.
        var cloud = Optional(a, "cloud") ?? "Disallowed";
        // Only the three exact, case-sensitive values pass, so "allowed" is rejected rather than
        // mapped; the throw aborts before RunAsync is called.
        cliArgs.AddRange(["--cloud", cloud is "Disallowed" or "Allowed" or "Forced"
            ? cloud
            : throw new McpArgumentException("cloud is Disallowed, Allowed or Forced.")]);
        if (Flag(a, "dryRun")) cliArgs.Add("--dry-run");
        // Only an integer value reaches --timeout, and 0 or a negative number throws.
        if (a["timeoutSeconds"] is JsonValue timeoutNode && timeoutNode.TryGetValue<int>(out var timeout))
        {
            if (timeout < 1) throw new McpArgumentException("timeoutSeconds must be 1 or more.");
            cliArgs.AddRange(["--timeout", timeout.ToString()]);
        }

        // With --progress json the callback below expects each progress line to be a JSON object,
        // while --json still gives the final document.
        cliArgs.AddRange(["--json", "--progress", "json"]);

        Action<string>? onProgress = null;
        // The callback exists only when the client asked for progress; otherwise RunAsync gets
        // null.
        if (context.Progress is not null)
        {
            onProgress = line =>
            {
                // Lines that are not JSON objects, or whose event is not "job", are ignored.
                if (TryParse(line) is not JsonObject ev || Text(ev["event"]) != "job") return;
                // A missing or non-numeric progress value reports 0, against a total of 100:
                // progress 42.5 with inputs ["C:\a\b.png"] and state s gives (42.5, 100, "b.png:
                // s").
                var progress = ev["progress"] is JsonValue pv && pv.TryGetValue<double>(out var p) ? p : 0;
                // Only the first input's file name is shown; with no inputs the message starts
                // with ": ".
                var current = ev["inputs"] is JsonArray inputs
                    ? inputs.Select(i => Path.GetFileName(Text(i))).FirstOrDefault()
                    : null;
                context.Progress(progress, 100, $"{current}: {Text(ev["state"])}");
            };
        }

        var run = await _cli.RunAsync(cliArgs, context, onProgress, ct);
        // The summary lambda runs only for an object document without an error status.
        return FromDocument(run, doc =>
        {
            var outputs = doc["outputs"] as JsonArray;
            var count = outputs?.Count ?? 0;
            // The presence of a dryRun key, whatever its value, selects the dry-run message ahead
            // of the output count.
            if (doc["dryRun"] is not null)
                return "Dry run: nothing was run or charged.";
            // A "partial" status takes precedence even when outputs are listed, then zero outputs;
            // otherwise one path per line, as in "2 file(s) written:\nP1\nP2". A count above zero
            // means outputs is non-null, and a non-string element joins as an empty line.
            var summary = Text(doc["status"]) == "partial"
                ? $"Some jobs failed; {count} file(s) written."
                : count == 0 ? "No files written."
                : $"{count} file(s) written:\n" + string.Join('\n', outputs!.Select(Text));
            // The document's forUser text follows the summary.
            var forUser = Text(doc["forUser"]);
            return forUser is null ? summary : summary + "\n" + forUser;
        });
    }

    private async Task<McpToolResult> AccountStatusAsync(JsonObject a, McpCallContext context, CancellationToken ct)
    {
        // The account command gets no options beyond --json.
        var run = await _cli.RunAsync(["account", "--json"], context, onProgress: null, ct);
        return FromDocument(run, doc =>
        {
            var plan = Text(doc["plan"]);
            var forUser = Text(doc["forUser"]);
            // Plan "Pro" with allowance {used: 3, limit: 10} gives "Plan: Pro. 3 of 10 free
            // conversions used."; without a plan string it reads "Plan: none.".
            return "Plan: " + (plan ?? "none") + "."
                + (doc["allowance"] is JsonObject alw ? $" {alw["used"]} of {alw["limit"]} free conversions used." : "")
                + (forUser is not null ? " " + forUser : "");
        });
    }

    /// <summary>
    /// Passed verbatim to the CLI's --timeout when waiting; it is not parsed here.
    /// </summary>
    public const string UpgradeWaitTimeout = "5m";

    private async Task<McpToolResult> AccountUpgradeAsync(JsonObject a, McpCallContext context, CancellationToken ct)
    {
        // Without wait the result is just the link document, summarised by LinkText.
        var wait = Flag(a, "wait");
        var cliArgs = new List<string> { "upgrade", "--json" };
        if (wait) cliArgs.AddRange(["--wait", "--timeout", UpgradeWaitTimeout]);

        var run = await _cli.RunAsync(cliArgs, context, onProgress: null, ct);
        if (!wait)
            return FromDocument(run, LinkText);

        // --wait emits the link document first, then the final one. The last JSON line wins;
        // only lines that start with { count.
        var docs = (run.Stdout ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.TrimStart().StartsWith('{')).ToList();
        // The link document is kept only when at least two JSON lines arrived; with a single line,
        // that line is the final document and link stays null.
        var link = docs.Count > 1 ? TryParse(docs[0]) as JsonObject : null;
        // The record copy keeps only the last JSON line as stdout, so FromDocument parses one
        // document; with no JSON lines the original stdout is kept and the failure falls back to
        // stderr.
        var final = FromDocument(run with { Stdout = docs.Count > 0 ? docs[^1] : run.Stdout }, doc =>
        {
            var plan = Text(doc["plan"]);
            // Without a plan the final document's link or message is shown instead.
            return plan is null ? LinkText(doc) : "Done: this computer now has " + plan + ".";
        });
        // Merge the (already delivered) link back in when it's missing — a later doc could omit it.
        if (link is not null && final.Structured is { } s
            && Text(link["url"]) is { } url)
        {
            // ??= keeps any url or upgradeUrl the final document already carries; both keys
            // receive the same link.
            s["url"] ??= (JsonNode)url;
            s["upgradeUrl"] ??= (JsonNode)url;
        }
        return final;
    }

    /// <summary>
    /// Prefers url and falls back to message; the result is null when neither is a string.
    /// </summary>
    private static string? LinkText(JsonObject doc)
        => Text(doc["url"]) is { } url ? "Show the person this link to buy a plan: " + url : Text(doc["message"]);

    /// <summary>Run the CLI with --json appended and return its document as the result.</summary>
    private async Task<McpToolResult> PassThroughAsync(IEnumerable<string> args, McpCallContext context, CancellationToken ct)
    {
        // --json is appended last, after the subcommand and its options.
        var cliArgs = args.ToList();
        cliArgs.Add("--json");
        var run = await _cli.RunAsync(cliArgs, context, onProgress: null, ct);
        // No summary text; the document alone is the result.
        return FromDocument(run, _ => null);
    }

    /// <summary>
    /// Map one in-process run onto a result: the document is the result verbatim; when no
    /// document arrives, the last stderr lines become the error (exit code 2 is a usage error),
    /// and a document with status "error" becomes a failure carrying its error fields.
    /// </summary>
    internal static McpToolResult FromDocument(CliRun run, Func<JsonObject, string?> summary)
    {
        // Blank or invalid JSON on stdout gives null here.
        var node = TryParse(run.Stdout);
        if (node is JsonArray array)
        {
            // An array document is wrapped so the result is always one object.
            node = new JsonObject { ["schemaVersion"] = 1, ["items"] = array };
        }
        // Exit code 2 with empty stderr gives UsageError "lordaza ended with exit code 2 and no
        // result."; any other code gives ServiceError.
        if (node is not JsonObject doc)
            return McpToolResult.Failure(run.ExitCode == 2 ? "UsageError" : "ServiceError",
                LastLines(run.Stderr) ?? $"lordaza ended with exit code {run.ExitCode} and no result.", exitCode: run.ExitCode);

        // Both conditions are needed: status "error" without an error object falls through to
        // Success. A missing code defaults to JobFailed and a missing message to "Failed.".
        if (Text(doc["status"]) == "error" && doc["error"] is JsonObject err)
            return McpToolResult.Failure(Text(err["code"]) ?? "JobFailed",
                Text(err["message"]) ?? "Failed.", Text(err["forUser"]),
                Text(err["hint"]), Text(err["url"]), Text(err["next"]), run.ExitCode);

        // The exit code is not consulted here: an object document not caught above is a success.
        return McpToolResult.Success(doc, summary(doc));
    }

    /// <summary>The text parsed as JSON, or null when it is blank or not JSON.</summary>
    private static JsonNode? TryParse(string? text)
    {
        // Blank text returns early, and JSON parse failures surface as JsonException and are
        // caught.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text!); } catch (JsonException) { return null; }
    }

    private static string? LastLines(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Drops JSON lines and stack-trace lines ("at …", "--- …", "StackTrace:"), then joins the
        // last three remaining lines with spaces: "Error: x\n   at Foo()\nTry y" yields "Error: x
        // Try y".
        var lines = text!.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('{') && !l.StartsWith("at ", StringComparison.Ordinal)
                && !l.StartsWith("--- ", StringComparison.Ordinal) && l != "StackTrace:").ToList();
        return lines.Count == 0 ? null : string.Join(" ", lines.TakeLast(3));
    }

    /// <summary>
    /// Only string values yield text; numbers, booleans, objects and arrays give null.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    // --- argument readers ------------------------------------------------

    private static string? Optional(JsonObject a, string name)
    {
        // An absent key or JSON null gives null, and any non-string value throws. A
        // whitespace-only string counts as absent, but a non-blank value comes back untrimmed.
        if (a[name] is not { } node) return null;
        var s = Text(node) ?? throw new McpArgumentException($"{name} must be a string.");
        return s.Trim().Length > 0 ? s : null;
    }

    /// <summary>
    /// A command may not start with - or @, so it can't be read as an option or an @file,
    /// and may not hold quotes or control characters.
    /// </summary>
    private static string? CommandArgument(JsonObject a, bool required)
    {
        var command = required ? Required(a, "command") : Optional(a, "command");
        if (command is null) return null;
        // Optional and Required have already turned blank strings into null, so trimmed is
        // non-empty and trimmed[0] cannot throw.
        var trimmed = command.Trim();
        // "-o x", "@list.txt", a double quote, a tab or a newline are each rejected.
        if (trimmed[0] is '-' or '@' || trimmed.Any(c => c is '"' || char.IsControl(c)))
            throw new McpArgumentException(
                "command must be a Valbera command such as \"convert to jpg\": no quotes, and it cannot start with - or @.",
                "list_skills gives the commands for a file; parameters go in parameters.");
        return trimmed;
    }

    /// <summary>
    /// A missing, null or blank value reports "is required"; a non-string value reports "must be a
    /// string" from Optional.
    /// </summary>
    private static string Required(JsonObject a, string name) =>
        Optional(a, name) ?? throw new McpArgumentException($"{name} is required.");

    /// <summary>
    /// An absent key or JSON null means false; a string such as "true" is rejected, not converted.
    /// </summary>
    private static bool Flag(JsonObject a, string name) =>
        a[name] switch
        {
            null => false,
            JsonValue v when v.TryGetValue<bool>(out var b) => b,
            _ => throw new McpArgumentException($"{name} must be true or false.")
        };

    /// <summary>An array of strings, or a bare string as a single item.</summary>
    private static List<string> StringList(JsonObject a, string name, bool required)
    {
        // A non-string array element throws and blank elements are dropped; a bare string becomes
        // a one-item list, and JSON null or an absent key gives an empty list.
        List<string> list = a[name] switch
        {
            JsonArray arr => arr.Select(i => Text(i) ?? throw new McpArgumentException($"{name} must be a list of strings."))
                .Where(s => s.Trim().Length > 0).ToList(),
            JsonValue v when Text(v) is { } s => [s],
            null => [],
            _ => throw new McpArgumentException($"{name} must be a list of strings.")
        };
        // With required set, ["", " "] filters down to nothing and throws.
        if (required && list.Count == 0)
            throw new McpArgumentException($"{name} is required (at least one path).");
        return list;
    }

    /// <summary>
    /// Surrounding whitespace and double quotes are stripped first, so "\"C:\My Files\a.png\""
    /// becomes C:\My Files\a.png; relative paths resolve against the current directory.
    /// </summary>
    private static string FullPath(string path) => Path.GetFullPath(path.Trim().Trim('"'));

    // --- schema helpers --------------------------------------------------

    private static JsonObject Schema(JsonObject properties, params string[] required)
    {
        // additionalProperties false tells clients that no other argument names are accepted; the
        // readers themselves only look up the names they ask for.
        var root = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["additionalProperties"] = false
        };
        // The required key is left out entirely when empty, as in account_status and
        // account_upgrade.
        if (required.Length > 0) root["required"] = new JsonArray(required.Select(r => (JsonNode?)r).ToArray());
        return root;
    }

    private static JsonObject Str(string description) => new() { ["type"] = "string", ["description"] = description };

    private static JsonObject Bool(string description) => new() { ["type"] = "boolean", ["description"] = description };

    /// <summary>
    /// minItems 1 matches StringList's required check on paths.
    /// </summary>
    private static JsonObject StringArray(string description) => new()
    {
        ["type"] = "array",
        ["items"] = new JsonObject { ["type"] = "string" },
        ["minItems"] = 1,
        ["description"] = description
    };

    /// <summary>
    /// detect_file is the only tool that keeps the default openWorld of false; the other read-only
    /// tools pass true.
    /// </summary>
    private static JsonObject ReadOnly(bool openWorld = false) => new()
    {
        ["readOnlyHint"] = true,
        ["openWorldHint"] = openWorld
    };
}
