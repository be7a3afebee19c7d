/*
 * Implements the skills command and its describe subcommand. Both turn the -i paths or -t type ids
 * into detected file type ids through ResolveAsync, then query a SkillCatalog built by Catalog, or
 * the host's override. Listing prints the catalog's commands grouped by kind, or writes one JSON
 * document, and suggests a describe call. Describe prints one command's skill, alternatives and
 * parameters, with a runnable example built by Example. Failures are thrown as CliErrorException
 * with a code, a hint and often a next command; both actions return 0 on success.
 */
using System.CommandLine;
using System.Runtime.CompilerServices;
using System.Text;
using Valbera.Core.Agents;
using Valbera.Core.Meta;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Integration.Meta;
using Valbera.Integration.Meta.FileTypeDetector;
using Valbera.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Valbera.CLI;

public sealed class SkillsCommand : ICliCommand
{
	public const string Name = "skills";
	public IReadOnlyList<string> Examples { get; } = ["lordaza skills -i photo.heic", "lordaza skills describe \"resize\" -i photo.png --json"];

	private static readonly string[] PreferredExamples = ["resize", "compress", "convert to jpg", "convert to pdf", "convert to png", "convert to mp3"];

	/// <summary>
	/// A fresh instance per command keeps the Option objects later passed to context.Get the same
	/// ones that were added to that command.
	/// </summary>
	private sealed class FileOptions
	{
		public Option<string[]> Inputs { get; } = new Option<string[]>("--input", "-i") { Description = "Files - absolute, relative or pattern", AllowMultipleArgumentsPerToken = true };
		public Option<string[]> Types { get; } = new Option<string[]>("--file-type", "-t") { Description = "File type ids instead of files, e.g. -t png heic", AllowMultipleArgumentsPerToken = true };
		public Option<bool> Recursive { get; } = new Option<bool>("--recursive", "-r") { Description = "With a folder or pattern, include subfolders" };
		/// <summary>
		/// Hidden from help; its value, "en" unless given, is passed as the language to every
		/// catalog query.
		/// </summary>
		public Option<string> Language { get; } = new Option<string>("--language") { Hidden = true, DefaultValueFactory = _ => "en" };

		public void AddTo(Command command)
		{
			command.Options.Add(Inputs);
			command.Options.Add(Types);
			command.Options.Add(Recursive);
			command.Options.Add(Language);
		}
	}

	public Command Create(CliHost host)
	{
		var listOptions = new FileOptions();
		var command = new Command(Name, "List what Valbera can do with these files (convert, resize, compress...). Nothing is converted.");
		listOptions.AddTo(command);
		// The lambda captures listOptions, so the handler reads its values through the very
		// options added just above.
		host.SetAction(command, context => ListAsync(context, listOptions));

		var describeOptions = new FileOptions();
		var commandArgument = new Argument<string>("command") { Description = "The command, as -c takes it, e.g. \"resize\" or \"convert to jpg\"" };
		var describe = new Command("describe", "Show the skill a command would run on these files, and its parameters (-p Name:value or --Name value).");
		describe.Add(commandArgument);
		describeOptions.AddTo(describe);
		// The argument value is read only when the handler runs, not when the command is built.
		host.SetAction(describe, context => DescribeAsync(context, describeOptions, context.Get(commandArgument)));
		command.Subcommands.Add(describe);

		return command;
	}

	// The files the user pointed at, with their detected file types, and all file types involved.
	internal sealed record Inputs(List<(string Path, string FileTypeId)> Files, string[] FileTypes);

	private static async Task<Inputs> ResolveAsync(CliContext context, FileOptions options, string usage)
	{
		// Outer whitespace goes first, then surrounding quotes, so an entry like "*.png" with its
		// quotes becomes *.png; entries left blank are dropped.
		var patterns = (context.Get(options.Inputs) ?? []).Select(p => p.Trim().Trim('"')).Where(p => p.Length > 0).ToList();
		// Several ids can share one token: "-t png,heic;.PDF" yields png, heic and pdf after
		// splitting, dropping the dot and lowercasing.
		var types = (context.Get(options.Types) ?? [])
			.SelectMany(t => t.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			.Select(t => t.TrimStart('.').ToLowerInvariant())
			.ToList();
		if (patterns.Count == 0 && types.Count == 0) throw new CliErrorException(CliError.Usage("Give the files with -i (or their file types with -t).", usage));

		var missing = new List<string>();
		// Expand adds unmatched patterns to missing instead of throwing. The ordinal Distinct
		// drops a path hit by two patterns, but keeps paths that differ only in case.
		var paths = patterns.SelectMany(p => DetectCommand.Expand(p, context.Get(options.Recursive), missing)).Distinct(StringComparer.Ordinal).ToList();
		// Every missing pattern is reported in one error, before any file is opened.
		if (missing.Count > 0) throw new CliErrorException(new CliError { Code = CliErrorCode.UsageError, Message = $"Not found: {string.Join(", ", missing)}.", Hint = "Check the -i paths, and quote patterns (-i \"*.png\")." });

		var known = FileTypes.List.Value.Values.ToList();

		var files = new List<(string Path, string FileTypeId)>();
		foreach (var path in paths)
		{
			FileType? type;
			// Only the first item of the detector's result is used. Read failures become usage
			// errors; other exceptions propagate unchanged.
			try { type = (await FileTypeDetector.GetBestMatch(new FileInfo(path), known, Path.HasExtension(path))).Item1; }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new CliErrorException(CliError.Usage($"'{path}' could not be read: {e.Message}")); }
			// The first unrecognised file stops the whole command, so later files are never
			// checked.
			if (type is null) throw new CliErrorException(new CliError { Code = CliErrorCode.UnknownFileType, Message = $"Valbera does not recognise the file type of '{path}'.", Hint = "'lordaza detect' shows what it found.", Next = $"lordaza detect \"{path}\" --candidates" });
			files.Add((path, type.Id));
		}

		// '-t' accepts file type ids, as detect reports them - the recognised ones - and nothing else.
		var unknownType = types.FirstOrDefault(t => !FileTypes.List.Value.ContainsKey(t));
		// This check runs after file detection, so a bad file is reported before a bad -t id.
		if (unknownType is not null) throw new CliErrorException(new CliError { Code = CliErrorCode.UnknownFileType, Message = $"'{unknownType}' is not a file type Valbera knows.", Hint = "Use the file type id, as 'lordaza detect <file>' prints it (png, heic, pdf...)." });

		// The detected file types and the -t ones, each once, in order.
		return new Inputs(files, files.Select(f => f.FileTypeId).Concat(types).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).ToArray());
	}

	private static SkillCatalog Catalog(CliHost host)
	{
		// An override is returned as-is, skipping endpoint setup and the HTTP services.
		if (host.SkillCatalogOverride is not null) return host.SkillCatalogOverride;
		DebugEndpoints.Apply();
		var services = new ServiceCollection();
		var http = Valbera.Integration.HttpClientFactoryExtensions.GetHttpClientFactory(services);
		var metaUrl = ServiceEndpoints.MetaUrl;
		var plugins = new CloudPluginManager(static (_, _) => {}, http, metaUrl);
		// Each call builds a new plugin manager and catalog; the blueprint delegate forwards the
		// recipe, types, language and token to the plugin manager.
		return new SkillCatalog(() => http.CreateDefault(), metaUrl, (recipe, types, language, ct) => plugins.GetBlueprintAsync(recipe, types, null, language, false, true, ct), SkillCatalog.DefaultCacheDirectory(), null);
	}

	/// <summary>
	/// With files, only the first path is shown; without files, all type ids are shown, e.g. "-t
	/// heic png".
	/// </summary>
	private static string InputArgument(Inputs inputs) => inputs.Files.Count > 0 ? $"-i \"{inputs.Files[0].Path}\"" : "-t " + string.Join(" ", inputs.FileTypes);

	private static async Task<int> ListAsync(CliContext context, FileOptions options)
	{
		var inputs = await ResolveAsync(context, options, "lordaza skills -i <file>");
		var result = await Catalog(context.Host).ForFilesAsync(inputs.FileTypes, context.Get(options.Language), context.CancellationToken);
		// Export commands are dropped before the empty check, so a result holding only export
		// commands ends in NoSkill on this surface.
		if (context.Host.Surface == "mcp") result.Commands = result.Commands.Where(c => c.Kind != "export").ToArray();
		// For png and heic the message reads "png and heic files together" and asks for one type
		// at a time; a link is given only for a single type.
		if (result.Commands.Length == 0)
		{
			throw new CliErrorException(new CliError
			{
				Code = CliErrorCode.NoSkill,
				Message = $"Valbera has no skill for {string.Join(" and ", inputs.FileTypes)} files{(inputs.FileTypes.Length > 1 ? " together" : "")}.",
				Hint = inputs.FileTypes.Length > 1 ? "Ask for one file type at a time." : null,
				Url = inputs.FileTypes.Length == 1 ? DetectCommand.SkillsUrlFor(inputs.FileTypes[0]) : null
			});
		}

		// Takes the first entry of PreferredExamples, in that order, that the result offers, else
		// the first non-convert command, else the first command. Commands [rotate, convert to jpg]
		// give "convert to jpg". Commands[0] cannot fail, because an empty list has already
		// thrown.
		var describeFirst = SkillsCommand.PreferredExamples.Select(e => result.Commands.FirstOrDefault(c => c.Command == e)).FirstOrDefault(c => c is not null) ?? result.Commands.FirstOrDefault(c => c.Kind != "convert") ?? result.Commands[0];
		var next = $"lordaza skills describe \"{describeFirst.Command}\" {InputArgument(inputs)}";
		if (context.Json)
		{
			// The JSON document carries the same describe suggestion as the text output.
			CliConsole.WriteDocument(new { schemaVersion = result.SchemaVersion, status = "ok", source = result.Source, fileTypes = result.FileTypes, files = inputs.Files.Select(f => new { path = f.Path, fileTypeId = f.FileTypeId }), commands = result.Commands, next });
			return 0;
		}

		var output = CliConsole.Out;
		output.WriteLine($"What Valbera can do with {string.Join(" and ", inputs.FileTypes)} files ({result.Commands.Length} commands):");

		// Grouped by kind, conversions last: the plain conversions as one list of target formats, then the other commands.
		foreach (var group in result.Commands.GroupBy(c => c.Kind).OrderBy(g => g.Key == "convert" ? 1 : 0).ThenBy(g => g.Key, StringComparer.Ordinal))
		{
			// Kinds are sorted ordinally; the convert group gets key 1 and so comes after all
			// others.
			output.WriteLine();
			output.WriteLine("  " + group.Key);
			// Plain conversions collapse into one line such as "convert to jpg, png, pdf".
			var conversions = group.Where(SkillsCommand.IsPlainConversion).ToList();
			// The joined list is wrapped near 100 characters, and each wrapped line is indented
			// four spaces.
			if (conversions.Count > 0) foreach (var line in SkillsCommand.Wrap("convert to " + string.Join(", ", conversions.Select(c => c.ToFileType)), 100)) output.WriteLine("    " + line);
			foreach (var command in group.Where(c => !SkillsCommand.IsPlainConversion(c)))
			{
				// A null Local shows nothing; Local and Cloud both true show "(here or cloud)";
				// Cloud true alone shows "(cloud)"; Local true without Cloud shows nothing.
				var where = command.Local is null ? "" : command.Local is true && command.Cloud is true ? "  (here or cloud)" : command.Cloud is true ? "  (cloud)" : "";
				// A subcommand is appended after a colon.
				output.WriteLine("    " + command.Command + (command.Subcommand is not null ? ":" + command.Subcommand : "") + where);
			}
		}
		output.WriteLine();
		output.WriteLine($"Parameters of a command: {next}");
		output.WriteLine($"Run one: lordaza {InputArgument(inputs)} -c \"{describeFirst.Command}\"");
		return 0;
	}

	private static async Task<int> DescribeAsync(CliContext context, FileOptions options, string command)
	{
		// A blank command is rejected before any file is resolved or read.
		if (string.IsNullOrWhiteSpace(command)) throw new CliErrorException(CliError.Usage("Name the command, e.g. lordaza skills describe \"resize\" -i photo.png.", "lordaza skills describe <command> -i <file>"));
		var inputs = await ResolveAsync(context, options, $"lordaza skills describe \"{command}\" -i <file>");
		// Spelling.Adjust applies only to the lookup; the error below quotes the trimmed text as
		// typed.
		var description = await Catalog(context.Host).DescribeAsync(Spelling.Adjust(command.Trim()), inputs.FileTypes, context.Get(options.Language), context.CancellationToken);
		if (description is null)
		{
			throw new CliErrorException(new CliError
			{
				Code = CliErrorCode.NoSkill,
				Message = $"No skill can '{command.Trim()}' {string.Join(", ", inputs.FileTypes)} files.",
				Hint = "'lordaza skills' lists the commands for these files.",
				Next = "lordaza skills " + InputArgument(inputs),
				Url = inputs.FileTypes.Length == 1 ? DetectCommand.SkillsUrlFor(inputs.FileTypes[0]) : null
			});
		}
		// A value runnable as-is - the server's default, or the first enum value; counts and the like have no default, so the example shows the shape only.
		var example = Example(description, inputs);

		if (context.Json)
		{
			// The mapper's JSON text is parsed back into a node, so parameters are embedded as
			// JSON, not as an escaped string.
			CliConsole.WriteDocument(new { schemaVersion = description.SchemaVersion, status = "ok", source = description.Source, command = description.Command, fileTypes = inputs.FileTypes, skill = description.Skill, alternatives = description.Alternatives, parameters = System.Text.Json.Nodes.JsonNode.Parse(ParameterSchemaMapper.ToJson(description.Parameters)), example });
			return 0;
		}

		var output = CliConsole.Out;
		var skill = description.Skill;
		// Cloud skills name no platforms; local ones list skill.Platforms.
		var where = skill.Cloud ? "runs on Valbera's servers" : $"runs on this computer ({string.Join(", ", skill.Platforms)})";
		output.WriteLine($"\"{description.Command}\" on {string.Join(", ", inputs.FileTypes)}: {skill.Id}, {where}");
		if (description.Alternatives.Length > 0) output.WriteLine($"Alternatives: {string.Join(", ", description.Alternatives)}");
		output.WriteLine();
		if (description.Parameters.Length == 0) output.WriteLine("No parameters.");
		else
		{
			output.WriteLine("Parameters (--Name value, -p Name:value, or --parameters-json '{\"Name\":value}'):");
			foreach (var parameter in description.Parameters)
			{
				// Enum choices are joined with "|", e.g. <low|high>; other parameters show their
				// type and range.
				var type = parameter.Enum is {Length: > 0} choices ? string.Join("|", parameter.Enum.Select(e => e.Value)) : TypeText(parameter);
				// The default is written as JSON, so a string default appears in quotes.
				var defaultText = parameter.Default is null ? "" : "  default " + parameter.Default.ToJsonString();
				output.WriteLine($"  --{parameter.Name} <{type}>{defaultText}{(parameter.Required ? "  required" : "")}");
				output.WriteLine("      " + parameter.Label + (parameter.Description is not null ? ": " + parameter.Description : ""));
			}
		}
		output.WriteLine();
		output.WriteLine("Example: " + example);
		return 0;
	}

	// The parameter's type, with its range where it has one, e.g. "integer 0..3".
	private static string TypeText(ParameterSchema p)
	{
		// Up to twelve decimals in invariant culture: 0.5 prints "0.5" and 3.0 prints "3".
		string F(double v) => v.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
		// Min 0 and max 3 give "integer 0..3"; only min 1 gives "number >= 1"; non-numeric types
		// print just the type.
		return p.Type is "integer" or "number"
			? p.Minimum is { } lo && p.Maximum is { } hi ? $"{p.Type} {F(lo)}..{F(hi)}" : p.Minimum is { } lo2 ? $"{p.Type} >= {F(lo2)}" : p.Maximum is { } hi2 ? $"{p.Type} <= {F(hi2)}" : p.Type
			: p.Type;
	}

	// A parameter value that runs as-is: the parameter's default, or the first option of an enum; counts and the like have no default, so the example shows the shape only.
	private static string Example(SkillDescription description, Inputs inputs)
	{
		var firstFile = inputs.Files.Count > 0 ? $"-i \"{inputs.Files[0].Path}\"" : "-i <file>";
		// Only the first parameter with a default or enum shows up in the example.
		var withValue = description.Parameters.FirstOrDefault(p => p.Default is not null || p.Enum is {Length: > 0});
		if (withValue is null) return $"lordaza {firstFile} -c \"{description.Command}\"";
		// A JSON value default is turned to text with ToString; otherwise the first enum value is
		// used.
		var value = withValue.Default is System.Text.Json.Nodes.JsonValue jv ? jv.ToString() : withValue.Enum![0].Value;
		// Lowercased for booleans, so a "True" value becomes "true".
		if (withValue.Type == "boolean") value = value.ToLowerInvariant();
		// A value with a space, like high quality, or an empty value is wrapped in quotes so it
		// stays one argument.
		return $"lordaza {firstFile} -c \"{description.Command}\" --{withValue.Name} {(value.Contains(' ') || value.Length == 0 ? $"\"{value}\"" : value)}";
	}

	// A plain conversion is listed under its kind in one comma-joined list of targets; the others follow one per line.
	private static bool IsPlainConversion(SkillCommand c) => c.Subcommand is null && c.ToFileType is not null && c.Local is not false && string.Equals(c.Command, "convert to " + c.ToFileType, StringComparison.OrdinalIgnoreCase);

	// Wraps the words into lines of about the given width.
	private static IEnumerable<string> Wrap(string text, int width)
	{
		var line = new StringBuilder();
		foreach (var word in text.Split(' '))
		{
			// A line breaks before any word that would push it past width, counting the joining
			// space. At width 10, "aaaa bbbb cc" gives "aaaa bbbb" and "cc"; a word longer than
			// width stands alone, unbroken.
			if (line.Length > 0 && line.Length + word.Length + 1 > width) { yield return line.ToString(); line.Clear(); }
			if (line.Length > 0) line.Append(' ');
			line.Append(word);
		}
		// Emits the last partial line; empty text yields no lines at all.
		if (line.Length > 0) yield return line.ToString();
	}
}
