using System.CommandLine;
using Valbera.Core;
using Valbera.Core.Agents;
using Valbera.License.Client;

namespace Valbera.CLI;

/// <summary>
/// Puts Valbera into the AI agents on this computer: a skill for Claude Code and Codex,
/// an MCP server for the others. Also prints the readme the agent reads, which works with no
/// license at all.
/// </summary>
public sealed class AgentCommand : ICliCommand
{
	public const string Name = "agent";

	/// <summary>Tests override every path the agent commands read and write.</summary>
	public static AgentEnvironment? EnvironmentOverride { get; set; }

	/// <summary>Tests answer the interactive prompts from this reader instead of the console.</summary>
	public static TextReader? InputOverride { get; set; }

	/// <summary>Tests say whether this is an interactive terminal instead of sniffing the test process.</summary>
	public static bool? InteractiveOverride { get; set; }

	/// <summary>Tests register something other than this CLI's own path.</summary>
	public static McpServerCommand? McpCommandOverride { get; set; }

	/// <summary>Tests answer "what plan is this account on?" without a sign-in to the Valbera service.</summary>
	public static Func<CancellationToken, Task<ReadmeAccount>>? AccountOverride { get; set; }

	public Command Create(CliHost host) => new(Name, "Use Valbera from AI agents: the readme, and adding Valbera to the agents on this computer")
	{
		Subcommands =
		{
			Readme(host),
			Install(host),
			Uninstall(host),
			List(host)
		}
	};

	// --- readme --------------------------------------------------------------------------

	private static Command Readme(CliHost host)
	{
		var format = new Option<string>("--format") { Description = "md (default) or json", HelpName = "md|json" };
		format.AcceptOnlyFromAmong("md", "json");
		var command = new Command("readme", "How an AI agent uses Valbera: the loop, JSON shapes, exit and error codes, recipes, rules, and this computer's plan");
		command.Add(format);
		host.SetAction(command, async context =>
		{
			var account = await ReadAccountAsync(host, context);
			var document = AgentReadme.Build(new ReadmeContext
			{
				Version = CoreUtils.GetApplicationVersion()?.ToString(),
				Channel = InstallChannel.Name(InstallChannel.Current),
				Account = account
			});
			var asJson = context.Json || string.Equals(context.Get(format), "json", StringComparison.OrdinalIgnoreCase);

			CliConsole.Out.Write(asJson
				? AgentReadme.ToJson(document) + Environment.NewLine
				: AgentReadme.ToMarkdown(document));
			return 0;
		});
		return command;
	}

	/// <summary>
	/// What plan this computer is on, for the readme and the cards. Five seconds, because a
	/// command that has to sign in to the Valbera service has already failed to say anything
	/// useful about the plan, so the readme says plain things about every plan instead: a trial
	/// of what it allows now and a licence to turn on for the rest. <c>null</c> means unknown.
	/// </summary>
	internal static async Task<ReadmeAccount?> ReadAccountAsync(CliHost host, CliContext context)
	{
		// Tests supply the account, so they do not depend on the activation service being
		// reachable or on what happens to be activated on the machine running them.
		if (AccountOverride is not null)
			return await AccountOverride(context.CancellationToken);

		// Every failure below, the five-second timeout included, turns into null (plan unknown)
		// rather than an error.
		try
		{
			// Checked first and without touching library code, because AccountCommand's
			// descriptions read the platform. Someone who has never activated gets the test
			// plan straight away, instead of the sign-in service's timeout.
			if (!ReadinessCommand.HasStoredActivation() && Environment.GetEnvironmentVariable("VALBERA_LICENSE_KEY") is null)
				return new ReadmeAccount { Source = "none" };

			var services = PlanServices.From(context.Core);
			var describe = ReadWithBuyLinkAsync(services);
			var done = await Task.WhenAny(describe, Task.Delay(TimeSpan.FromSeconds(5), context.CancellationToken));

			// If the delay finishes first the describe task is left running and its result is
			// ignored. Cancelling the token ends the delay early, which also gives null.
			return done == describe ? await describe : null;
		}
		catch (Exception)
		{
			// The readme has to print no matter what the activation service does. Not even
			// AccountCommand's usage error (nothing has ever been activated on this machine)
			// gets in its way: the test plan is its own answer to never having been activated.
			return null;
		}
	}

	private static async Task<ReadmeAccount> ReadWithBuyLinkAsync(PlanServices services)
	{
		var document = await AccountCommand.DescribeAsync(services, "cli");
		// On a plan that cannot run the CLI, or that cannot be told from the cache, a verified
		// "buy" link is what the readme sends a human to. Everyone else gets the pricing page.
		var buyUrl = document.Anonymous || !document.CliAllowed
			? await CliPlan.TryBuyUrlAsync(services.Account, services.Activations.CurrentId, services.Activations.FingerPrint)
			: null;

		return FromAccount(document, buyUrl);
	}

	internal static ReadmeAccount FromAccount(AccountCommand.Document document, string? buyUrl = null) => new()
	{
		Plan = document.Anonymous ? null : document.Plan,
		IsAnonymous = document.Anonymous,
		AllowCli = document.CliAllowed,
		UpgradeUrl = document.Anonymous || !document.CliAllowed ? buyUrl ?? "https://valbera.example/pricing" : null,
		AllowanceUsed = document.Allowance?.Used,
		AllowanceLimit = document.Allowance?.Limit,
		Source = document.Activation == "verified" ? "live" : "cached"
	};

	// --- install / uninstall / list -------------------------------------------------------

	/// <summary>
	/// The installer this CLI drives, with everything computer-specific overridable. The MCP
	/// server is the executable that is running right now, found the way the other bridges do
	/// it, so agents get a path that exists instead of one that once did.
	/// </summary>
	public static AgentInstaller CreateInstaller() => new(
		EnvironmentOverride ?? AgentEnvironment.Current(),
		McpCommandOverride ?? McpCommandForThisCli(),
		AgentReadme.SkillMarkdown());

	/// <summary>
	/// The command line the agents run the server with: this CLI's own path, or for a dotnet
	/// tool install the tool's launcher, and on Windows the <c>.cmd</c> launcher when there is
	/// no <c>lordaza.exe</c> next to it.
	/// </summary>
	public static McpServerCommand McpCommandForThisCli()
	{
		var os = AgentEnvironment.CurrentOs;
		var channel = InstallChannel.Current;
		// ProcessPath can be null, so the base directory plus the app name is used as a fallback
		// path.
		var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "LordaZa");

		// A dotnet tool runs as `dotnet <its dll>`, so `Environment.ProcessPath` on that
		// install is the shared `dotnet` host, and recording it in an agent's config launched
		// `dotnet mcp`: every MCP tool listed and then failed, in every agent and every
		// session. The tool's launcher is the path the agent can actually run.
		if (channel == InstallChannelKind.DotnetTool)
		{
			var toolDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools");

			if (os == AgentOs.Windows)
			{
				var exeLauncher = Path.Combine(toolDir, "lordaza.exe");

				if (File.Exists(exeLauncher))
					exe = exeLauncher;
				else
				{
					var cmdLauncher = Path.Combine(toolDir, "lordaza.cmd");

					// Without an exe launcher a .cmd cannot be started directly as a process, so
					// it is run through "cmd /c".
					if (File.Exists(cmdLauncher))
						return new McpServerCommand("cmd", ["/c", cmdLauncher, "mcp"]);
				}
			}
			else
			{
				var launcher = Path.Combine(toolDir, "lordaza");

				if (File.Exists(launcher))
					exe = launcher;
			}
		}

		// This catches the case where no launcher was found and exe is still the shared dotnet
		// host: the server is then run as "dotnet <this dll> mcp" instead of "dotnet mcp".
		if (Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
		{
			var dll = Path.Combine(AppContext.BaseDirectory, "LordaZa.dll");
			return new McpServerCommand(exe, [dll, "mcp"]);
		}

		return McpServerCommand.For(exe, InstallChannel.Name(channel), os);
	}

	/// <summary>
	/// What <c>agent install</c> and <c>agent uninstall</c> share: which agents and integrations.
	/// </summary>
	private sealed record InstallOptions(
		Option<string[]> Agents,
		Option<string> Kind,
		Option<bool> Yes,
		Option<bool> DryRun);

	private static InstallOptions Options(bool withKind)
	{
		var agents = new Option<string[]>("--agent")
		{
			Description = $"Agent id (repeatable): {string.Join(", ", AgentCatalog.All.Select(a => a.Id))}",
			AllowMultipleArgumentsPerToken = true,
			HelpName = "id"
		};

		// Uninstall has no --kind, so Kind stays null there. Finish checks o.Kind for null before
		// it reads it.
		Option<string>? kind = null;

		if (withKind)
		{
			kind = new Option<string>("--kind") { Description = "skill, mcp or both (default: the best fit per agent)", HelpName = "skill|mcp|both" };
			kind.AcceptOnlyFromAmong("skill", "mcp", "both");
		}

		var yes = new Option<bool>("--yes", "-y") { Description = "Do it without asking (for agents and scripts)" };
		var dryRun = new Option<bool>("--dry-run") { Description = "Only show what would change" };

		return new InstallOptions(agents, kind, yes, dryRun);
	}

	private static Command Install(CliHost host)
	{
		var o = Options(withKind: true);
		var command = new Command("install", "Add Valbera to the AI agents on this computer: a skill for Claude Code and Codex, an MCP server for the others");
		command.Add(o.Agents);
		command.Add(o.Kind);
		command.Add(o.Yes);
		command.Add(o.DryRun);

		host.SetAction(command, context =>
		{
			var installer = CreateInstaller();
			var detected = installer.Detect().ToDictionary(d => d.Agent.Id, d => d);
			var named = (context.Get(o.Agents) ?? [])
				.SelectMany(a => a.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
				.ToList();

			foreach (var unknown in named.Where(id => AgentCatalog.Find(id) is null))
				throw new CliErrorException(CliError.Usage(
					$"Unknown agent '{unknown}'. Known: {string.Join(", ", AgentCatalog.All.Select(a => a.Id))}.",
					"lordaza agent list"));

			var kind = context.Get(o.Kind);
			// Interactive only on a real terminal with neither --yes nor --dry-run: either flag
			// means a script or an agent is running this, and a prompt would block it.
			var interactive = IsInteractive(context) && !context.Get(o.Yes) && !context.Get(o.DryRun);
			var plan = new List<PlannedChange>();
			List<AgentSelection>? selections;

			if (named.Count > 0)
			{
				selections = [];

				// Cast is sound because the unknown ids were thrown on above, so Find never
				// returns null here. DistinctBy keeps "--agent codex,codex" from planning the same
				// agent twice.
				foreach (var agent in named.Select(AgentCatalog.Find).Cast<AgentDefinition>().DistinctBy(a => a.Id))
				{
					if (!detected.ContainsKey(agent.Id))
					{
						// A named agent that is not on this computer still shows in the plan as a
						// line that writes nothing, so the user sees why it was skipped instead of
						// it vanishing.
						plan.Add(new PlannedChange { Agent = agent.Id, AgentName = agent.DisplayName, Action = ChangeAction.Unreadable, Reason = $"{agent.DisplayName} was not found on this computer." });
						continue;
					}

					selections.Add(new AgentSelection(agent.Id, KindsFor(agent, kind)));
				}
			}
			else
			{
				selections = detected.Values.Select(d => new AgentSelection(d.Agent.Id, KindsFor(d.Agent, kind))).ToList();
			}

			if (interactive)
			{
				selections = Checklist(installer, selections);

				if (selections is null)
					throw new CliErrorException(new CliError { Code = CliErrorCode.Cancelled, Message = "Cancelled; nothing was changed." });
			}

			// The not-found lines go first, so they print ahead of the real changes in the order
			// the agents were named.
			plan = [.. plan, .. installer.PlanInstall(selections)];
			return Task.FromResult(Finish(context, installer, plan, o, interactive, "Add Valbera", "lordaza agent install"));
		});
		return command;
	}

	private static Command Uninstall(CliHost host)
	{
		var o = Options(withKind: false);
		var command = new Command("uninstall", "Remove what Valbera added to AI agents (entries Valbera did not write are left alone)");
		command.Add(o.Agents);
		command.Add(o.Yes);
		command.Add(o.DryRun);

		host.SetAction(command, context =>
		{
			var installer = CreateInstaller();
			var named = (context.Get(o.Agents) ?? [])
				.SelectMany(a => a.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
				.ToList();

			foreach (var unknown in named.Where(id => AgentCatalog.Find(id) is null))
				throw new CliErrorException(CliError.Usage(
					$"Unknown agent '{unknown}'. Known: {string.Join(", ", AgentCatalog.All.Select(a => a.Id))}.",
					"lordaza agent list"));

			// Passing null instead of an empty list means "every agent" when none was named.
			var plan = installer.PlanUninstall(named.Count > 0 ? named : null).ToList();
			var interactive = IsInteractive(context) && !context.Get(o.Yes) && !context.Get(o.DryRun);

			return Task.FromResult(Finish(context, installer, plan, o, interactive, "Remove Valbera", "lordaza agent uninstall"));
		});
		return command;
	}

	/// <summary>
	/// Anything other than skill, mcp or both, including null, gives the agent's default kind.
	/// "skill" or "mcp" can name a kind the agent does not support; the checklist filters those
	/// out, but install with --kind does not.
	/// </summary>
	private static IReadOnlyList<AgentIntegrationKind> KindsFor(AgentDefinition agent, string? kind) => kind?.ToLowerInvariant() switch
	{
		"skill" => [AgentIntegrationKind.Skill],
		"mcp" => [AgentIntegrationKind.Mcp],
		"both" => agent.SupportedKinds,
		_ => [agent.DefaultKind]
	};

	private static bool IsInteractive(CliContext context) =>
		InteractiveOverride ?? (!context.Json && CliConsole.IsInteractive && !Console.IsInputRedirected);

	private static TextReader Input => InputOverride ?? Console.In;

	/// <summary>
	/// Shows the plan, asks, applies. On the interactive checklist the plan is already all
	/// that was asked for, so the second prompt is not there to be annoyed by.
	/// </summary>
	private static int Finish(CliContext context, AgentInstaller installer, List<PlannedChange> plan, InstallOptions o, bool interactive, string verb, string commandLine)
	{
		var writes = plan.Where(c => c.WillWrite).ToList();
		// Saving needs at least one write, no --dry-run, and either --yes or a "y" at the prompt.
		// Confirm is only reached when interactive, so a non-interactive run without --yes only
		// shows the plan.
		var save = writes.Count > 0 && !context.Get(o.DryRun) && (context.Get(o.Yes) || (interactive && Confirm(plan, verb)));

		// Declining the prompt ends here with exit 0 and skips the run-again hint, since the user
		// has just seen the plan and chosen not to apply it.
		if (interactive && writes.Count > 0 && !save && !context.Get(o.DryRun))
		{
			AlertHelpers.ShowInfo("Nothing was changed.");
			return 0;
		}

		// Only the changes that write are handed to Apply; up-to-date and left-alone lines are
		// shown but never touched.
		var applied = save ? installer.Apply(writes) : [];
		var problems = applied.Where(a => !a.Ok).ToList();

		// The command line that makes the changes shown, for a run that did not make them.
		var runAgain = save || writes.Count == 0 ? null
			: $"{commandLine}{AgentArguments(plan)}{(o.Kind is null || context.Get(o.Kind) is null ? "" : " --kind " + context.Get(o.Kind))} --yes";

		// Agents that are running have to be restarted to pick up the change.
		var reloads = (save ? applied.Where(a => a.Ok).Select(a => a.Change) : [])
			.Where(c => c.RestartNeeded)
			.Select(c => c.AgentName)
			.Distinct()
			.ToList();

		if (context.Json)
		{
			CliConsole.WriteDocument(new
			{
				schemaVersion = 1,
				status = problems.Count == 0 ? "ok" : problems.Count < applied.Count ? "partial" : "error",
				saved = save,
				changes = plan.Select(c =>
				{
					// Results are matched to the plan by reference, so each applied result has to
					// carry the same PlannedChange instance it was given.
					var done = applied.FirstOrDefault(a => ReferenceEquals(a.Change, c));
					return new
					{
						agent = c.Agent,
						agentName = c.AgentName,
						kind = c.File is null ? null : c.Kind.ToString().ToLowerInvariant(),
						file = c.File,
						action = c.Action,
						reason = c.Reason,
						detail = c.Detail,
						linesAdded = c.LinesAdded,
						linesRemoved = c.LinesRemoved,
						backup = c.Backup ? true : (bool?)null,
						alsoDeletes = c.AlsoDeletes.Count > 0 ? c.AlsoDeletes : null,
						note = c.Note,
						restartNeeded = c.RestartNeeded ? true : (bool?)null,
						applied = done?.Ok,
						error = done?.Error,
						backupFile = done?.BackupFile
					};
				}),
				restart = reloads,
				runAgain
			});
		}
		else
		{
			// The interactive path has already shown the plan, either in the checklist or in
			// Confirm, so it is only printed here for --yes, --dry-run and non-terminal runs.
			if (!interactive)
				WritePlan(plan);

			foreach (var a in applied)
			{
				if (a.Ok)
					AlertHelpers.ShowInfo($"{Done(a.Change)}: {a.Change.File}" + (a.BackupFile is null ? "" : $" (backup: {a.BackupFile})"));
				else
					AlertHelpers.ShowError($"{a.Change.AgentName}: {a.Error} ({a.Change.File})");
			}

			if (writes.Count == 0)
				AlertHelpers.ShowInfo("Nothing to change.");

			// All() is true for an empty list, so when nothing was applied the restart text would
			// say "stops using"; reloads is empty then too, so nothing is printed.
			var removing = applied.All(a => a.Change.Action is ChangeAction.Remove or ChangeAction.Delete);

			foreach (var agent in reloads)
				AlertHelpers.ShowInfo(removing
					? $"Restart {agent} so it stops using Valbera."
					: $"Restart {agent} so it loads Valbera.");

			if (runAgain is not null)
				CliConsole.WriteLine(CliConsole.Error, $"Nothing was changed. To make these changes, run: {runAgain}", ConsoleColor.DarkGray);
		}

		// Exit 1 whenever any applied change failed, even if others succeeded.
		return problems.Count == 0 ? 0 : 1;
	}

	private static string AgentArguments(IEnumerable<PlannedChange> plan) =>
		string.Concat(plan.Where(c => c.WillWrite).Select(c => c.Agent).Distinct().Select(a => $" --agent {a}"));

	private static string Done(PlannedChange c) => c.Action switch
	{
		ChangeAction.Create or ChangeAction.Add => $"Added to {c.AgentName} ({KindName(c.Kind)})",
		ChangeAction.Update => $"Updated in {c.AgentName} ({KindName(c.Kind)})",
		_ => $"Removed from {c.AgentName} ({KindName(c.Kind)})"
	};

	private static string KindName(AgentIntegrationKind kind) => kind is AgentIntegrationKind.Mcp ? "MCP server" : "skill";

	/// <summary>
	/// What every command prints for a plan on standard error. Indented and wrapped: agent
	/// configuration files are written indented, and items split onto lines of their own are
	/// easier to act on than a path pushed off-screen by a trailing reason.
	/// </summary>
	internal static void WritePlan(IEnumerable<PlannedChange> plan, bool everyLine = false)
	{
		const int shown = 12;
		var stderr = CliConsole.Error;

		foreach (var c in plan)
		{
			var action = c.Action switch
			{
				ChangeAction.Create => "new file",
				ChangeAction.Add => "add an entry",
				ChangeAction.Update => "update Valbera's entry",
				ChangeAction.Remove => "remove Valbera's entry",
				ChangeAction.Delete => "delete Valbera's file",
				ChangeAction.UpToDate => "no change",
				_ => "left alone"
			};

			var target = c.File is null ? "" : $" {KindName(c.Kind)}";
			CliConsole.WriteWrapped(stderr, $"{c.AgentName}{target}: {action}{(c.Reason is null ? "" : $" ({c.Reason})")}",
				c.WillWrite ? ConsoleColor.White : ConsoleColor.DarkGray, "  ");

			if (c.File is not null)
				CliConsole.WriteLine(stderr, $"  {c.File}" + (c.Backup ? "  (copied to .bak first)" : ""), ConsoleColor.DarkGray);

			if (c.WillWrite)
			{
				foreach (var also in c.AlsoDeletes)
					CliConsole.WriteLine(stderr, $"  also deletes {also}", ConsoleColor.DarkGray);

				if (c.Note is not null)
					CliConsole.WriteWrapped(stderr, $"  {c.Note}", ConsoleColor.Yellow, "  ");

				// Valbera's own skill is summed up in one line instead of its whole text. The
				// whole file is still available with `lordaza agent readme` or the file itself.
				if (c.Kind == AgentIntegrationKind.Skill && c.File is not null && c.Action is ChangeAction.Create or ChangeAction.Update)
				{
					CliConsole.WriteWrapped(stderr, $"  + Valbera's skill, {c.LinesAdded.Count} lines ('lordaza agent readme' shows what it says)",
						ConsoleColor.Green, "    ");
					continue;
				}

				// The same cap is used for both the removed and the added lines: 12 normally, and
				// all of them when everyLine is set, as before a confirmation prompt.
				var removed = everyLine ? int.MaxValue : shown;

				foreach (var line in c.LinesRemoved.Take(removed))
					CliConsole.WriteWrapped(stderr, $"  - {line.Trim()}", ConsoleColor.Red, "    ");

				if (c.LinesRemoved.Count > removed)
					CliConsole.WriteLine(stderr, $"  - ... {c.LinesRemoved.Count - removed} more lines (--json lists them all)", ConsoleColor.Red);

				foreach (var line in c.LinesAdded.Take(removed))
					CliConsole.WriteWrapped(stderr, $"  + {line.Trim()}", ConsoleColor.Green, "    ");

				if (c.LinesAdded.Count > removed)
					CliConsole.WriteLine(stderr, $"  + ... {c.LinesAdded.Count - removed} more lines (--json lists them all)", ConsoleColor.Green);
			}
		}
	}

	private static bool Confirm(List<PlannedChange> plan, string verb)
	{
		WritePlan(plan, everyLine: true);
		WritePrompt(plan.Any(c => c.Backup) ? $"{verb}? Each edited file is copied to a .bak first. [y/N] " : $"{verb}? [y/N] ");

		// End of input or any reply other than y or yes counts as no.
		var answer = Input.ReadLine()?.Trim().ToLowerInvariant();
		return answer is "y" or "yes";
	}

	private static void WritePrompt(string text)
	{
		// Every wrapped line but the last gets its own line, and the last one stays open with a
		// trailing space so the answer is typed on the same line.
		var lines = CliConsole.Wrap(text, CliConsole.Width);

		foreach (var line in lines.Take(lines.Count - 1))
			CliConsole.Error.WriteLine(line);

		CliConsole.Error.Write(lines[^1] + " ");
	}

	// --- the checklist every agent command shares -----------------------------------------

	internal static List<AgentSelection>? Checklist(AgentInstaller installer, List<AgentSelection> initial)
	{
		var found = installer.Inspect().Where(s => s.Found).ToList();

		if (found.Count == 0)
		{
			AlertHelpers.ShowInfo("No AI agents found on this computer. Any agent that can run commands can use Valbera: lordaza agent readme");
			// An empty list is not null, so install goes on and plans nothing; only the cancel
			// paths return null.
			return [];
		}

		var stderr = CliConsole.Error;
		// An agent is pre-ticked only if it was in the initial selection; untouched found agents
		// start as null, meaning unticked.
		var picked = found.ToDictionary(s => s.Agent.Id, s =>
			initial.FirstOrDefault(i => i.AgentId == s.Agent.Id) is { } chosen ? chosen.Kinds.ToList() : null);

		while (true)
		{
			CliConsole.WriteWrapped(stderr, "Valbera found these AI agents. The agents run Valbera on this computer, so files stay here.");

			for (var i = 0; i < found.Count; i++)
			{
				var s = found[i];
				var kinds = picked[s.Agent.Id];
				var tick = kinds is { Count: > 0 } ? "[x]" : "[ ]";
				var wants = kinds is { Count: > 0 } ? string.Join(" + ", kinds.Select(KindName)) : "";
				var note = s.Working ? "  (Valbera already added)" : s.Installed ? "  (needs an update)" : "";
				stderr.WriteLine($"  {tick} {i + 1}. {s.Agent.DisplayName,-20} {wants,-22}{note}");
			}

			WritePrompt("Type a number to tick or untick, \"2 both\" / \"2 mcp\" / \"2 skill\" to change, Enter to review, q to cancel:");

			var line = Input.ReadLine();

			if (line is null)
				// End of input: the agent's tty went away. That is a cancel, not an answer.
				return null;

			line = line.Trim().ToLowerInvariant();

			if (line.Length == 0)
				break;

			if (line is "q" or "quit")
				return null;

			var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

			// words is never empty here, because a blank line has already left the loop.
			if (!int.TryParse(words[0], out var number) || number < 1 || number > found.Count)
			{
				stderr.WriteLine("Not a number in the list.");
				continue;
			}

			var agent = found[number - 1].Agent;

			if (words.Length == 1)
				picked[agent.Id] = picked[agent.Id] is { Count: > 0 } ? null : [agent.DefaultKind];
			else
			{
				// Kinds the agent does not support are dropped here, so "2 mcp" on a skill-only
				// agent is refused with a message instead of being planned.
				var wanted = KindsFor(agent, words[1]).Where(agent.SupportedKinds.Contains).ToList();

				if (wanted.Count == 0)
				{
					stderr.WriteLine($"{agent.DisplayName} takes {string.Join(" or ", agent.SupportedKinds.Select(KindName))} only.");
					continue;
				}

				picked[agent.Id] = wanted;
			}
		}

		// Only ticked agents are returned, so Enter with nothing ticked gives an empty selection
		// and nothing is planned.
		return picked
			.Where(p => p.Value is { Count: > 0 })
			.Select(p => new AgentSelection(p.Key, p.Value!))
			.ToList();
	}

	// --- list -----------------------------------------------------------------------------

	private static Command List(CliHost host)
	{
		var command = new Command("list", "The AI agents Valbera knows, whether each is on this computer, and whether Valbera is added");

		host.SetAction(command, context =>
		{
			var statuses = CreateInstaller().Inspect();

			if (context.Json)
			{
				CliConsole.WriteDocument(new
				{
					schemaVersion = 1,
					status = "ok",
					agents = statuses.Select(s => new
					{
						id = s.Agent.Id,
						name = s.Agent.DisplayName,
						found = s.Found,
						path = s.FoundPath,
						installed = s.Installed,
						running = s.Running ? true : (bool?)null,
						defaultKind = s.Agent.DefaultKind.ToString().ToLowerInvariant(),
						skill = Integration(s.Skill),
						mcp = Integration(s.Mcp)
					})
				});
			}
			else
			{
				foreach (var s in statuses)
				{
					var found = s.Found ? (s.Installed ? "Valbera added" : "found") : "not found";
					// Integrations that are not installed are left out, so a found agent without
					// Valbera shows no kinds at all.
					var kinds = string.Join(", ", s.Integrations.Where(i => i.State != IntegrationState.NotInstalled).Select(i => $"{KindName(i.Kind)} {StateName(i.State)}"));
					CliConsole.WriteLine(
						CliConsole.Out,
						$"{s.Agent.Id,-16} {s.Agent.DisplayName,-20} {found,-15} {kinds}",
						s.Found ? null : ConsoleColor.DarkGray);
				}
			}

			return Task.FromResult(0);
		});
		return command;
	}

	private static object? Integration(IntegrationStatus? i) => i is null
		? null
		: new { file = i.File, state = StateName(i.State), detail = i.Detail, technicalDetail = i.TechnicalDetail };

	private static string StateName(IntegrationState state) => state switch
	{
		IntegrationState.NotInstalled => "notInstalled",
		IntegrationState.Installed => "installed",
		IntegrationState.Outdated => "outdated",
		IntegrationState.Foreign => "foreign",
		_ => "unreadable"
	};

	public IReadOnlyList<string> Examples { get; } =
	[
		"lordaza agent install",
		"lordaza agent install --agent claude-code --yes --json"
	];
}
