/*
 * Reports which file type each given path is decided to be, and why, without converting anything.
 * Build creates a System.CommandLine command whose action packs the parsed values into a Request
 * and hands it to the Request overload of RunAsync. That overload expands each pattern into files,
 * runs Detect on each, and prints either text blocks or one JSON array. Detect combines the best
 * match with per-type scores to explain which evidence decided the type. Exit codes are 0, 1 or 2,
 * as the RunAsync summary gives.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valbera.Integration.Meta;
using Valbera.Integration.Meta.FileTypeDetector;
using Valbera.Integration.Utils;

namespace Valbera.CLI;

/// <summary>
///     Tells you what Valbera decides a file is - id, name, parent, which evidence decided it,
///     and (with <c>--candidates</c>) every type it was scored against - without converting anything.
/// </summary>
public sealed class DetectCommand : ICliCommand
{
    /// <summary>
    /// Serves both as the subcommand name and as the word IsDetect looks for, case-insensitively,
    /// in the first argument.
    /// </summary>
    public const string Name = "detect";

    /// <summary>
    /// Returned for empty input, parse errors and patterns that match no file at all; exit code 1
    /// is kept for partial failures.
    /// </summary>
    public const int UsageError = 2;

    public IReadOnlyList<string> Examples { get; } =
    [
        "lordaza detect photo.heic",
        "lordaza detect ./downloads -r --json"
    ];

    private const string Usage = "Usage: lordaza detect <path|pattern>... [-r|--recursive] [--no-extension] [--candidates] [--json]";

    /// <summary>
    /// Property names are camelCase and null properties are left out. The relaxed encoder leaves
    /// non-ASCII characters in paths readable instead of escaping them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
         WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    // --- mode detection ---

    public static string[] CommandLineArguments() => CliParser.CommandLineArguments();

    public static bool IsDetect(string[] args) => args.Length > 0 && string.Equals(args[0], Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs against the host's shared --json option and writes to the console writers.
    /// </summary>
    public Command Create(CliHost host) => Build(host.JsonOption, (r, _) => RunAsync(r, CliConsole.Out, CliConsole.Error));

    private static Command Build(Option<bool> json, Func<Request, CancellationToken, Task<int>> run)
    {
        // ZeroOrMore lets parsing succeed with no paths, so the empty case is handled in RunAsync
        // with the usage line rather than as a parse error.
        var paths = new Argument<string[]>("path") { Description = "Files, folders or patterns (*.png)", Arity = ArgumentArity.ZeroOrMore };

        var recursive = new Option<bool>("--recursive", "-r") { Description = "With a folder or pattern, include subfolders" };

        var noExtension = new Option<bool>("--no-extension") { Description = "Decide as if the file had no extension (by content only)" };

        var candidates = new Option<bool>("--candidates") { Description = "Also list every type that was scored, best first" };

        Command command = new(Name, "Print the file type Valbera decides for each file, and why. Nothing is converted.") { paths, recursive, noExtension, candidates };

        // In System.CommandLine a recursive option already applies to the subcommands of the
        // command it is on, so it is only added here when it is not recursive.
        if (!json.Recursive)
        {
            command.Options.Add(json);
        }

        // A missing path argument becomes an empty list, which the Request overload then rejects.
        command.SetAction((parseResult, ct) => run(new(
            (parseResult.GetValue(paths) ?? []).ToList(),
            parseResult.GetValue(recursive),
            parseResult.GetValue(noExtension),
            parseResult.GetValue(candidates),
            parseResult.GetValue(json)), ct));

        return command;
    }

    public sealed record Request(IReadOnlyList<string> Patterns, bool Recursive, bool NoExtension, bool Candidates, bool Json);

    /// <summary>Entry point for running the command from an argument list. Returns 0 when every file got a type, 1 when some were
    /// undecidable, 2 on bad or missing input.</summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, List<FileType>? fileTypes = null)
    {
        // A local --json option, since this entry point builds its own root command instead of
        // using the host's.
        var json = new Option<bool>("--json") { Description = "One JSON array on stdout" };

        RootCommand root = new("");
        // The lambda captures the writers and fileTypes, so the parsed Request runs against the
        // caller's list; null means the built-in list.
        root.Add(Build(json, (request, _) => RunAsync(request, output, error, fileTypes)));

        var result = root.Parse(args);

        // Each parse error is printed on its own line, followed by the usage line, and the action
        // is never invoked.
        if (result.Errors.Count > 0)
        {
            foreach (var parseError in result.Errors)
            {
                error.WriteLine(parseError.Message);
            }

            error.WriteLine(Usage);
            return UsageError;
        }

        // The invocation yields the action's exit code.
        return await result.InvokeAsync(new()
        {
             Output = output, Error = error
        });
    }

    /// <summary>One JSON object on stdout, on the same channel the array goes to. Detect has no <c>--out</c>, so
    /// stdout is all there is.</summary>
    private static void WriteJsonError(TextWriter output, string message) => output.WriteLine(JsonSerializer.Serialize(
        new
        {
            status = 1, error = "error", detail = new
            {
                code = "UsageError", message, next = "Pass existing files, folders or patterns (quote patterns: \"*.png\")."
            }
        }));

    public static async Task<int> RunAsync(Request request, TextWriter output, TextWriter error, List<FileType>? fileTypes = null)
    {
        // Surrounding whitespace and then double quotes are stripped, so "*.png" with its quotes
        // becomes *.png; entries left empty are dropped.
        var patterns = request.Patterns.Select(p => p.Trim().Trim('"')).Where(p => p.Length > 0).ToList();

        if (patterns.Count == 0)
        {
            // In JSON mode the error object goes to output so that stdout still holds JSON, while
            // the usage line goes to error either way.
            if (request.Json)
            {
                WriteJsonError(output, "Give at least one file, folder or pattern.");
            }

            error.WriteLine(Usage);
            return UsageError;
        }

        var missing = new List<string>();
        // Expand records patterns that matched nothing in missing. Overlapping patterns can yield
        // the same full path, and Distinct keeps only its first occurrence.
        var files = patterns.SelectMany(p => Expand(p, request.Recursive, missing)).Distinct(StringComparer.Ordinal).ToList();

        foreach (var pattern in missing)
        {
            error.WriteLine($"Not found: {pattern}");
        }

        // If some patterns are missing but at least one file was found, detection still runs, and
        // the run ends with exit code 1.
        if (files.Count == 0)
        {
            if (request.Json)
            {
                WriteJsonError(output, $"Not found: {string.Join(", ", missing)}.");
            }

            return UsageError;
        }

        fileTypes ??= FileTypes.List.Value.Values.ToList();

        var results = new List<Detection>();

        foreach (var path in files)
        {
            // The extension is used only when the path has one and --no-extension was not given.
            // JSON output always carries candidates; text output shows them only with
            // --candidates.
            results.Add(await Detect(new(path), fileTypes, !request.NoExtension && Path.HasExtension(path), request.Candidates || request.Json));
        }

        if (request.Json)
        {
            output.WriteLine(JsonSerializer.Serialize(results, JsonOptions));
        }
        else
        {
            foreach (var r in results)
            {
                Write(r, output, request.Candidates);
            }
        }

        // Returns 1 if any pattern was missing or any file got no type, including files whose
        // detection ended in an IO or access error.
        return missing.Count == 0 && results.All(r => r.Id != null) ? 0 : 1;
    }

    /// <summary>The skills page of a file type id, as a URL: <c>"csv" → https://valbera.example/skills/csv</c>,
    /// <c>"dotnetaccount.binary" → https://valbera.example/skills/dotnetaccount-binary</c>. Null when there is no type id.</summary>
    public static string? SkillsUrlFor(string? fileTypeId) => fileTypeId == null ? null : $"https://valbera.example/skills/{fileTypeId.Replace(".", "-").Replace("+", "plus")}";

    /// <summary>
    /// The path is put in double quotes so that a path with spaces stays one argument.
    /// </summary>
    public static string NextFor(string path) => $"lordaza skills -i \"{path}\"";

    /// <summary>Decide a file's type.</summary>
    public static async Task<Detection> Detect(FileInfo file, List<FileType> fileTypes, bool useExtension, bool withCandidates)
    {
        // A null extension means the file is judged by content only; it also steers which reason
        // text is chosen below.
        var extension = useExtension ? FileUtils.GetExtension(file.FullName) : null;

        try
        {
            // The best match decides the type and how it was decided. MatchFileTypes scores every
            // type, so that the winning type's definition and percentage, and the candidate list,
            // can be shown.
            var (type, matchType) = await FileTypeDetector.GetBestMatch(file, fileTypes, useExtension);
            var matches = await FileTypeDetector.MatchFileTypes(file, fileTypes);

            // Counts the types sharing exactly this extension, using ordinal comparison; a count
            // of 0, 1, or more selects different reason texts.
            var extensionCount = extension == null ? 0 : fileTypes.Count(t => string.Equals(t.Extension, extension, StringComparison.Ordinal));
            // Found by reference, so it stays null if MatchFileTypes returns different FileType
            // instances from those in the list.
            var match = type == null ? null : matches.FirstOrDefault(m => ReferenceEquals(m.FileType, type));
            var parent = type?.ParentId == null ? null : fileTypes.FirstOrDefault(t => t.Id == type.ParentId);

            // For example, report.csv with three types using .csv, settled by content and with no
            // parent, gives decidedBy content and the reason "content matched 97.5% (.csv has 3
            // types)" for a 97.5 match. A parent type changes the text to name the variant. An
            // unmatched .xyz file that no type claims gives "unknown".
            var (decidedBy, reason) = matchType switch
            {
                FileTypeDetector.FileMatchType.Extension => ("extension", extensionCount <= 1
                    ? $"extension .{extension} (the only type with it; the content is not read)"
                    : $"extension .{extension} (one type and its variants; no variant matched in full)"),
                FileTypeDetector.FileMatchType.MetaScore when type != null => ("content",
                    parent != null
                        ? $"variant of {parent.Id}: its detector matched in full ({(extension == null ? "no extension: every type with a detector was scored" : extensionCount > 1 ? $".{extension} has {extensionCount} types" : extensionCount == 0 ? $"no type has .{extension}: every type with a detector was scored" : $".{extension} names no format")})"
                        : $"content matched {Percent(match?.Match.DefinitionMatchPercentage)} ({(extension == null ? "no extension: every type with a detector was scored" : extensionCount > 1 ? $".{extension} has {extensionCount} types" : extensionCount == 0 ? $"no type has .{extension}: every type with a detector was scored" : $".{extension} names no format")})"),
                FileTypeDetector.FileMatchType.Fallback => ("fallback", $"no detector for .{extension} matched 90% or more, so its fallback type"),
                _ => ("unknown", extension == null ? "no detector matched, and the file has no extension to go by" : extensionCount == 0 ? $"no file type has the extension .{extension}, and no detector matched in full" : "no type matched")
            };

            // Definition and Percentage are filled only for content decisions. Candidates keep
            // types that scored above zero or share the extension, ordered by percentage, then
            // score, then ordinal id, and cut to ten.
            return new()
            {
                 Path = file.FullName, Id = type?.Id, Name = type?.Name, Parent = parent?.Id, DecidedBy = decidedBy, Reason = reason, Definition = decidedBy == "content" ? match?.Match.DefinitionName : null, Percentage = decidedBy == "content" ? match?.Match.DefinitionMatchPercentage : null, SkillsUrl = SkillsUrlFor(type?.Id), Next = type == null ? null : NextFor(file.FullName), Candidates = withCandidates
                    ? matches.Where(m => m.Match.DefinitionMatchPercentage > 0 || extension != null && m.FileType.Extension == extension)
                        .OrderByDescending(m => m.Match.DefinitionMatchPercentage)
                        .ThenByDescending(m => m.Match.Score)
                        .ThenBy(m => m.FileType.Id, StringComparer.Ordinal)
                        .Take(10)
                        .Select(m => new Candidate
                        {
                             Id = m.FileType.Id, Percentage = Math.Round(m.Match.DefinitionMatchPercentage, 1), Score = m.Match.Score, Definition = m.Match.DefinitionName, IsFallback = m.Match.IsFallback
                        })
                        .ToList()
                    : null
             };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become an "error" result with no type; any other exception
            // propagates out of the run.
            return new()
            {
                 Path = file.FullName, DecidedBy = "error", Reason = ex.Message
             };
        }
    }

    private static void Write(Detection r, TextWriter output, bool candidates)
    {
        // Each file prints as three lines: its path, the decided id and name or "not recognised",
        // and the reason, followed by the definition name when there is one.
        var decision = r.Id == null ? "not recognised" : $"{r.Id} ({r.Name})";
        output.WriteLine(r.Path ?? "");
        output.WriteLine($"  {decision}");
        output.WriteLine($"  {r.Reason}{(r.Definition != null ? $", definition \"{r.Definition}\"" : "")}");

        if (candidates && r.Candidates != null)
        {
            foreach (var c in r.Candidates)
            {
                // Fallback candidates show the word instead of a percentage. A value like 97.5 is
                // right-aligned to five characters before the %, and the whole cell is
                // right-aligned to eight.
                var score = c.IsFallback ? "fallback" : $"{c.Percentage,5}%";
                output.WriteLine($"    {score,8}  {c.Id}{(c.Definition != null ? $"  \"{c.Definition}\"" : "")}");
            }
        }
    }

    /// <summary>
    /// A null value, as when the winning type has no entry in the matches, prints as "?".
    /// </summary>
    private static string Percent(decimal? p) => p.HasValue ? $"{Math.Round(p.Value, 1)}%" : "?";

    /// <summary>A path is taken as a path (so a file with <c>*</c> in its name still works); failing that, a folder is
    /// enumerated and a glob is matched against its file names.</summary>
    internal static IEnumerable<string> Expand(string pattern, bool recursive, List<string> missing)
    {
        // The search depth applies both to whole folders and to glob matches.
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        var full = Path.GetFullPath(pattern);

        if (File.Exists(full))
        {
            return [full];
        }

        if (Directory.Exists(full))
        {
            // Every file in the folder, sorted ordinally so that the output order is stable.
            return Directory.EnumerateFiles(full, "*", option).OrderBy(f => f, StringComparer.Ordinal).ToList();
        }

        var name = Path.GetFileName(full);
        var directory = Path.GetDirectoryName(full);

        if (name.IndexOfAny(['*', '?']) >= 0 && directory != null && Directory.Exists(directory))
        {
            var matches = Directory.EnumerateFiles(directory, name, option).OrderBy(f => f, StringComparer.Ordinal).ToList();

            if (matches.Count > 0)
            {
                return matches;
            }
        }

        // A glob with no matches also counts as missing, and the pattern text as given, not the
        // full path, is recorded.
        missing.Add(pattern);
        return [];
    }

    // --- result shape ---

    public sealed class Detection
    {
        public string? Path { get; init; }
        public string? Id { get; init; }
        public string? Name { get; init; }
        public string? Parent { get; init; }
        /// <summary>
        /// One of extension, content, fallback, unknown or error.
        /// </summary>
        public string? DecidedBy { get; init; }
        public string? Reason { get; init; }
        public string? Definition { get; init; }
        public decimal? Percentage { get; init; }
        public List<Candidate>? Candidates { get; init; }
        public string? SkillsUrl { get; init; }
        /// <summary>
        /// Null when no type was decided.
        /// </summary>
        public string? Next { get; init; }
    }

    public sealed class Candidate
    {
        public string? Id { get; init; }
        /// <summary>
        /// Rounded to one decimal place when built in Detect.
        /// </summary>
        public decimal Percentage { get; init; }
        public int Score { get; init; }
        public string? Definition { get; init; }
        public bool IsFallback { get; init; }
    }
}
