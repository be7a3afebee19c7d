using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using Valbera.Core;
using Valbera.Integration;

namespace Valbera.CLI;

/// <summary>
///  The command line's exit codes. 0-2 are the Unix and .NET conventions: a command that ran and
///  reports a failure in its own terms (check_failed, not_ready, job failed, in_progress) exits
///  1, and a command line the parser refuses exits 2.
///
///  The Skill's preflight distinguishes more because re-running it means something per code: exit 3
///  is "not installed", so run the install one-liner, and exit 4 is "cannot stamp", so go to the
///  pricing page. The install skill pins these (docs/cli.md § Exit codes), which is why these are
///  named constants rather than scattered literals.
/// </summary>
public static class ExitCode
{
	/// <summary>
	///  The command line commands: verbs of their own with their own exit codes, the same in
	///  every kind of user interface.
	/// </summary>
	static readonly HashSet<string> OwnCodes = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
		{ "detect", "doctor", "readiness", "printers" };

	/// <summary>
	///  The installer's own commands, which report any failure as 1.
	/// </summary>
	static readonly HashSet<string> MasterSubcommands = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
		{ "register", "update", "version", "unregister" };

	/// <summary>
	///  The switches that ask for help or the version.
	/// </summary>
	static readonly HashSet<string> HelpSwitches = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
		{ "--help", "-h", "-?", "/?", "/h", "--version" };

	/// <summary>
	///  The exit code as an installer install reports it: the code itself for a package-managed
	///  install, the MCP surface, JSON output and the commands with codes of their own, otherwise
	///  0 or 1.
	/// </summary>
	public static int ForChannel(int code, IReadOnlyList<string> args, InstallChannelKind channel, string surface)
	{
		// A package-managed install, the MCP surface, JSON output and the commands with codes of
		// their own pass the code through unchanged; every other case is reduced to 0 or 1 below.
		if (InstallChannel.IsPackageManaged(channel) || surface == "mcp")
			return code;

		// Both "--json" and a progress stream in JSON count, since a script reading the document
		// also reads the real code.
		if (args.Any(IsJsonSwitch) || HasProgressJson(args))
			return code;

		// Only the first argument names the verb, and an empty command line compares as "", which
		// matches none of the sets.
		var first = args.Count > 0 ? args[0] : "";
		if (OwnCodes.Contains(first))
			return code;

		// The installer's subcommands report any failure as 1.
		if (MasterSubcommands.Contains(first))
			return code == ExitCode.Ok ? code : ExitCode.Failed;

		// A help or version request exits 1 only when the line opens with a switch, so "convert
		// --help" falls through to the rule below.
		if (first.StartsWith('-') && args.Any(HelpSwitches.Contains))
			return 1;

		// Every nonzero code collapses to Failed, so an installer install exits 3 to 7 only
		// through the early returns above.
		return code == ExitCode.Ok ? code : ExitCode.Failed;
	}

	static bool IsJsonSwitch(string arg) =>
		string.Equals(arg, "--json", System.StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Accepts both "--progress=json" and "--progress json"; pairing each argument with its
	/// successor finds the two-word form, and a single argument yields no pairs.
	/// </summary>
	static bool HasProgressJson(IReadOnlyList<string> args) =>
		args.Any(a => string.Equals(a, "--progress=json", System.StringComparison.OrdinalIgnoreCase)) ||
		args.Zip(args.Skip(1)).Any(p => string.Equals(p.Item1, "--progress", System.StringComparison.OrdinalIgnoreCase) &&
			string.Equals(p.Item2, "json", System.StringComparison.OrdinalIgnoreCase));
	/// <summary>
	///  the command succeeded
	/// </summary>
	public const int Ok = 0;

	/// <summary>
	///  a command that ran and reports a failure (check_failed, not_ready, job failed, in_progress)
	/// </summary>
	public const int Failed = 1;

	/// <summary>
	///  a command line the parser refuses
	/// </summary>
	public const int UsageError = 2;

	/// <summary>
	///  Valbera is not installed: run the install one-liner
	/// </summary>
	public const int NoSkill = 3;

	/// <summary>
	///  this file's jobs carry no plan, and this machine cannot stamp them
	/// </summary>
	public const int PlanRequired = 4;

	/// <summary>
	///  this install has used its free conversions (docs/cli.md § Exit codes)
	/// </summary>
	public const int AllowanceUsed = 5;

	/// <summary>
	///  the licence service could not be reached
	/// </summary>
	public const int Network = 6;

	/// <summary>
	///  the person cancelled (Ctrl-C while waiting for a purchase)
	/// </summary>
	public const int Cancelled = 7;

	/// <summary>
	///  The exit code for a job set's outcome, in one place for every command that watches jobs: 1 if
	///  any ended "failed" (a "cancelled" job is not a failure), otherwise 0.
	/// </summary>
	public static int ForJobs(IEnumerable<JobStates> states) =>
		JobOutcome.AnyFailed(states) ? Failed : Ok;
}
