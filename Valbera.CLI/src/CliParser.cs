/*
 * Builds the command tree and turns raw process arguments into a parsed, invoked command. Build
 * makes the convert command the root, attaches each entry of Commands as a subcommand, and swaps
 * every help action for one that trims the help text and adds examples. InvokeAsync calls Build on
 * every run. It then lowercases a mistyped subcommand name, rejects a stray first word, and moves
 * unknown long options behind "--" before parsing. It reports parse errors as usage errors. Only
 * otherwise does it invoke the parsed action. Configuration is shared static state used by both
 * Parse and the help path.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using System.CommandLine.Help;
using System.CommandLine.Invocation;
using System.Text;

namespace Valbera.CLI
{
	public static class CliParser
	{
		/// <summary>
		/// Returns the arguments without the program name. When ProcessArguments is set and the
		/// surface variable reads "mcp" in any case, those arguments are returned as given.
		/// Otherwise the full command line is split again by SplitCommandLine, so its quote rule
		/// applies instead of the runtime's own split.
		/// </summary>
		public static string[] CommandLineArguments()
		{
			if (ProcessArguments != null && string.Equals(Environment.GetEnvironmentVariable("VALBERA_SURFACE"), "mcp", StringComparison.OrdinalIgnoreCase))
			{
				return ProcessArguments;
			}
			return SplitCommandLine(Environment.CommandLine).Skip(1).ToArray();
		}

		/// <summary>
		/// Read only by CommandLineArguments, and only on the mcp surface. Null there means falling
		/// back to the process command line.
		/// </summary>
		public static string[] ProcessArguments { get; set; }

		/// <summary>
		/// Hides each backslash-quote pair that is followed by a non-space character behind a
		/// private-use placeholder, so the library splitter does not treat that quote as a
		/// delimiter. It restores the placeholders as literal quotes after splitting. Example: a\"b
		/// becomes a, placeholder, b, which yields the token a"b.
		/// </summary>
		public static string[] SplitCommandLine(string commandLine)
		{
			StringBuilder sb = new StringBuilder(commandLine.Length);
			for (int i = 0; i < commandLine.Length; i++)
			{
				// The pair is kept as is when it ends the string or is followed by whitespace, so
				// a closing \" before a space still reaches the splitter unchanged.
				if (commandLine[i] == '\\' && i + 2 < commandLine.Length && commandLine[i + 1] == '"' && !char.IsWhiteSpace(commandLine[i + 2]))
				{
					sb.Append('\uE000');
					// Skips the quote so it is not appended again after the placeholder.
					i++;
				}
				else
				{
					sb.Append(commandLine[i]);
				}
			}
			return CommandLineParser.SplitCommandLine(sb.ToString()).Select((string t) => t.Replace('\uE000', '"')).ToArray();
		}

		/// <summary>
		/// Each entry creates one subcommand of the root, added in this order, and supplies the
		/// example lines shown in its help.
		/// </summary>
		public static IReadOnlyList<ICliCommand> Commands { get; } = new ICliCommand[]
		{
			new DetectCommand(),
			new SkillsCommand(),
			new ReadinessCommand(),
			new RegisterCommand(),
			new UnregisterCommand(),
			new UpdateCommand(),
			new VersionCommand(),
			new AccountCommand(),
			new UpgradeCommand(),
			new LoginCommand(),
			new AgentCommand(),
			new Valbera.CLI.Mcp.McpCommand()
		};

		/// <summary>
		/// The convert command builds the root itself, so its options live on the root. Examples
		/// are keyed by command instance, which lets help find them for the command a parse ended
		/// on. Help options are wrapped only after every subcommand is attached; a command added
		/// later would keep the plain help. Help options whose action is not a HelpAction are left
		/// untouched.
		/// </summary>
		public static RootCommand Build(CliHost host, out ConvertCommand convert)
		{
			convert = new ConvertCommand();
			RootCommand root = convert.CreateRoot(host);
			Dictionary<Command, IReadOnlyList<string>> examples = new Dictionary<Command, IReadOnlyList<string>> { [root] = ConvertCommand.Examples };
			foreach (ICliCommand command in Commands)
			{
				Command sub = command.Create(host);
				root.Subcommands.Add(sub);
				examples[sub] = command.Examples;
			}
			foreach (HelpOption option in AllCommands(root).SelectMany((Command c) => c.Options).OfType<HelpOption>())
			{
				if (option.Action is HelpAction help)
				{
					option.Action = new HelpWithExamples(help, examples);
				}
			}
			return root;
		}

		private sealed class HelpWithExamples : SynchronousCommandLineAction
		{
			private readonly HelpAction _inner;

			private readonly IReadOnlyDictionary<Command, IReadOnlyList<string>> _examples;

			public HelpWithExamples(HelpAction inner, IReadOnlyDictionary<Command, IReadOnlyList<string>> examples)
			{
				_inner = inner;
				_examples = examples;
			}

			/// <summary>
			/// Points the configuration's output at a buffer while the inner help runs, so the text
			/// can be filtered before it is written. The finally block restores the real writer
			/// even if the inner action throws. Examples are appended only for the command the
			/// parse landed on, the exit code summary only for the root, and the inner action's
			/// result is returned unchanged.
			/// </summary>
			public override int Invoke(ParseResult parseResult)
			{
				InvocationConfiguration configuration = parseResult.InvocationConfiguration;
				TextWriter output = configuration.Output;
				StringWriter captured = new StringWriter();
				int result;
				try
				{
					configuration.Output = captured;
					result = _inner.Invoke(parseResult);
				}
				finally
				{
					configuration.Output = output;
				}
				output.Write(WithoutAdditionalArguments(captured.ToString()));
				Command command = parseResult.CommandResult.Command;
				if (_examples.TryGetValue(command, out var lines) && lines != null && lines.Count > 0)
				{
					output.WriteLine("Examples:");
					foreach (string line in lines)
					{
						output.WriteLine("  " + line);
					}
					output.WriteLine();
				}
				if (command is RootCommand)
				{
					output.WriteLine("Exit codes: 0 ok, 1 some jobs failed, 2 usage, 3 unknown file type or no skill,");
					output.WriteLine("4 paid plan required, 5 allowance used, 6 network or service, 7 cancelled or timed out.");
					output.WriteLine();
				}
				return result;
			}
			/// <summary>
			/// Drops the additional-arguments suffix from usage lines and removes the "Additional
			/// Arguments:" section, from its header through the blank line that ends it. Lines are
			/// compared after trimming '\r', so CRLF text works too. Example: for header at index
			/// h, a line at h+1 and a blank at h+2, end stops at h+2 and three lines are removed.
			/// Math.Min keeps the count in range when the section runs to the end of the text.
			/// </summary>
			internal static string WithoutAdditionalArguments(string help)
			{
				help = help.Replace(" [[--] <additional arguments>...]]", "");
				List<string> lines = help.Split('\n').ToList();
				int header = lines.FindIndex((string l) => l.TrimEnd('\r') == "Additional Arguments:");
				if (header >= 0)
				{
					int end = header + 1;
					while (end < lines.Count && lines[end].TrimEnd('\r').Length > 0)
					{
						end++;
					}
					lines.RemoveRange(header, Math.Min(end + 1, lines.Count) - header);
				}
				return string.Join('\n', lines);
			}
		}

		public static ParserConfiguration Configuration { get; } = new ParserConfiguration();

		public static ParseResult Parse(RootCommand root, IReadOnlyList<string> args)
		{
			return root.Parse(WithSkillParametersLast(root, args), Configuration);
		}

		/// <summary>
		/// Moves long options that the root does not declare, together with a following value,
		/// behind "--", so the parser passes them on as additional arguments instead of failing.
		/// The input is returned unchanged when it is empty, already has "--", names a subcommand,
		/// or has no unknown option. Example, with -i and -c as root flags: "-i a.png --quality 80
		/// -c x" becomes "-i a.png -c x -- --quality 80".
		/// </summary>
		internal static IReadOnlyList<string> WithSkillParametersLast(RootCommand root, IReadOnlyList<string> args)
		{
			if (args.Count == 0 || args.Contains("--"))
			{
				return args;
			}
			if (NamesSubcommand(root, args))
			{
				return args;
			}
			HashSet<string> flags = new HashSet<string>(root.Options.SelectMany((Option o) => o.Aliases.Prepend(o.Name)), StringComparer.Ordinal);
			List<string> known = new List<string>(args.Count);
			List<string> skillArgs = new List<string>();
			for (int i = 0; i < args.Count; i++)
			{
				string arg = args[i];
				// Only the part before '=' is checked against the root's names, so --known=value
				// stays in place.
				string name = arg.Split('=', 2)[0];
				if (!arg.StartsWith("--", StringComparison.Ordinal) || arg.Length < 3 || flags.Contains(name))
				{
					known.Add(arg);
					continue;
				}
				skillArgs.Add(arg);
				// A following token is taken as the value unless this token carries '=' or the
				// next token starts with "--" or is a root flag. A single-dash token that is not a
				// root flag is therefore taken as a value.
				if (!arg.Contains('=') && i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal) && !flags.Contains(args[i + 1]))
				{
					skillArgs.Add(args[++i]);
				}
			}
			if (skillArgs.Count == 0)
			{
				return args;
			}
			known.Add("--");
			known.AddRange(skillArgs);
			return known;
		}

		/// <summary>
		/// Walks the tokens, skipping options and the value of any root option that accepts one.
		/// The first token that does not start with '-' decides the result: true only if it matches
		/// a subcommand name or alias. Input made only of options gives false.
		/// </summary>
		private static bool NamesSubcommand(RootCommand root, IReadOnlyList<string> args)
		{
			Dictionary<string, Option> options = new Dictionary<string, Option>(StringComparer.Ordinal);
			foreach (Option option in root.Options)
			{
				foreach (string name in option.Aliases.Prepend(option.Name))
				{
					options.TryAdd(name, option);
				}
			}
			for (int i = 0; i < args.Count; i++)
			{
				string token = args[i];
				if (token.StartsWith('-'))
				{
					// A bool option consumes the next token only if it parses as a bool, so in
					// "--json detect" the word "detect" is still found as a subcommand.
					if (!token.Contains('=') && options.TryGetValue(token, out var option) && i + 1 < args.Count && option.Arity.MaximumNumberOfValues != 0 && (!(option.ValueType == typeof(bool)) || bool.TryParse(args[i + 1], out var _)))
					{
						i++;
					}
					continue;
				}
				return root.Subcommands.Any((Command c) => c.Name == token || c.Aliases.Contains(token));
			}
			return false;
		}

		public static async Task<int> InvokeAsync(CliHost host, IReadOnlyList<string> args, CancellationToken ct = default(CancellationToken))
		{
			RootCommand root = Build(host, out var convert);
			args = WithSubcommandInLowerCase(root, args);
			// The root is the convert command, so a first token that is not an option, not a
			// response file ('@'), and not a subcommand is reported as unknown.
			string unknown = ((args.Count <= 0 || args[0].StartsWith('-') || args[0].StartsWith('@') || root.Subcommands.Any((Command c) => c.Name == args[0] || c.Aliases.Contains(args[0]))) ? null : args[0]);
			// With no arguments, root help goes to standard output. For an unknown first word, the
			// error is written first; with --json only the JSON error is produced and help is
			// skipped, otherwise help follows on the error stream. Both help paths return the
			// usage exit code.
			if (args.Count == 0 || unknown != null)
			{
				bool json = args.Any((string a) => string.Equals(a, "--json", StringComparison.OrdinalIgnoreCase));
				if (unknown != null)
				{
					CliError error = new CliError
					{
						Code = CliErrorCode.UsageError,
						Message = "'" + unknown + "' is not a lordaza command.",
						Hint = "To convert a file: lordaza -i <file> -c \"convert to jpg\".",
						Next = "lordaza --help"
					};
					CliConsole.Json = json;
					CliHost.WriteError(error, json);
					if (json)
					{
						return error.ExitCode;
					}
				}
				await root.Parse(new string[1] { "--help" }, Configuration).InvokeAsync(new InvocationConfiguration
				{
					Output = ((unknown != null) ? CliConsole.Error : CliConsole.Out),
					Error = CliConsole.Error
				}, ct);
				return ExitCode.UsageError;
			}
			ParseResult parsed = Parse(root, args);
			// Only errors that would run the parse-error action are reported here. Distinct
			// messages are joined, and the hint names the help of the command where parsing
			// stopped.
			if (parsed.Errors.Count > 0 && parsed.Action is ParseErrorAction)
			{
				bool json = args.Any((string a) => string.Equals(a, "--json", StringComparison.OrdinalIgnoreCase));
				CliConsole.Json = json;
				Command command = parsed.CommandResult.Command;
				string target = ((command is RootCommand) ? "lordaza" : ("lordaza " + command.Name));
				return CliHost.WriteError(new CliError
				{
					Code = CliErrorCode.UsageError,
					Message = string.Join(" ", parsed.Errors.Select((ParseError e) => e.Message).Distinct()),
					Hint = "Run '" + target + " --help' to see the options.",
					Next = target + " --help"
				}, json);
			}
			// ct and the 15-second termination timeout govern how long the library waits for the
			// action to finish after the process is asked to stop.
			InvocationConfiguration invocation = new InvocationConfiguration
			{
				Output = CliConsole.Out,
				Error = CliConsole.Error,
				ProcessTerminationTimeout = TimeSpan.FromSeconds(15.0)
			};
			return await parsed.InvokeAsync(invocation, ct);
		}

		/// <summary>
		/// An exact subcommand match wins. Otherwise the first subcommand whose name matches
		/// ignoring case replaces the token, so "Detect x" becomes "detect x". Aliases are not
		/// checked here. This runs before the unknown-word check, so a capitalised subcommand name
		/// is not reported as unknown.
		/// </summary>
		internal static IReadOnlyList<string> WithSubcommandInLowerCase(RootCommand root, IReadOnlyList<string> args)
		{
			if (args.Count == 0 || root.Subcommands.Any((Command c) => c.Name == args[0]))
			{
				return args;
			}
			Command command = root.Subcommands.FirstOrDefault((Command c) => string.Equals(c.Name, args[0], StringComparison.OrdinalIgnoreCase));
			if (command != null)
			{
				return args.Skip(1).Prepend(command.Name).ToList();
			}
			return args;
		}

		/// <summary>
		/// Yields the command first, then its descendants depth-first.
		/// </summary>
		private static IEnumerable<Command> AllCommands(Command command)
		{
			return new Command[1] { command }.Concat(command.Subcommands.SelectMany(AllCommands));
		}
	}
}
