using System;
using System.Collections;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.License.Client;
using Valbera.Integration;

namespace Valbera.CLI;

/// <summary>
///  What the plan commands need that the others do not: sorting out the activation, and letting a
///  script wait out a purchase.
/// </summary>
public sealed class PlanServices
{
	public IActivationService Activations { get; init; }
	public ICliAccountService Account { get; init; }
	public InstallChannelKind Channel { get; init; } = InstallChannel.Current;
	public RunEnvironment Environment { get; init; } = RunEnvironment.Current;

	/// <summary>
	///  The plan services of a command: its activation and licence service, the platform's browser, and
	///  the licence key in VALBERA_LICENSE_KEY registered before the plan is read.
	/// </summary>
	public static PlanServices From(CoreServices core) => new()
	{
		Activations = core.ActivationService,
		Account = core.LicenseService,
		OpenBrowser = core.PlatformService.OpenWebpage,
		BeforeStart = () => LicenseKeyFromEnvironment.EnsureAsync(core.ActivationService, core.LicenseService, core.Logger)
	};

	/// <summary>
	///  Opens a link in the browser where there is one to open; null where there is none, and the
	///  command then only prints the link.
	/// </summary>
	public Action<string> OpenBrowser { get; init; }

	/// <summary>
	///  Waits out the gap between two purchase checks.
	/// </summary>
	public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

	/// <summary>
	/// Delay and UtcNow are replaceable, so a wait can run without real time passing.
	/// </summary>
	public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;

	/// <summary>
	/// The gap between purchase checks; the last wait before the deadline is shortened to the time
	/// that remains.
	/// </summary>
	public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(4);

	/// <summary>
	///  Sets up the activation if needed, runs BeforeStart, and returns the current activation with
	///  whether it is verified; a computer the licence service could not set up is reported as a
	///  network error.
	/// </summary>
	public async Task<(Activation Activation, bool Verified)> CurrentAsync()
	{
		var firstTime = Activations.CurrentId != null;

		// BeforeStart runs after EnsureActivationAsync, so a key from the environment is
		// registered onto an activation that already exists.
		await Activations.EnsureActivationAsync(true);
		if (BeforeStart is not null)
			await BeforeStart();

		var activation = Activations.Current;
		// A missing activation or product is reported as a network error, because nothing below
		// can work without a plan.
		if (activation?.CurrentProduct == null) {
			throw new CliErrorException(new CliError {
				Code = CliErrorCode.NetworkError,
				Message = "Valbera could not reach its licence service to set up this computer.",
				Hint = "Check the internet connection (and any proxy), then try again.",
				Next = "lordaza doctor"
			});
		}

		var verified = !firstTime || (Activations as ActivationService)?.IsVerified != false;
		return (activation, verified);
	}

	/// <summary>
	///  Runs once the activation is set up and before it is read, such as registering the licence
	///  key in VALBERA_LICENSE_KEY (a server image's licence, docs/cloud.md § Scaling servers).
	/// </summary>
	public Func<Task> BeforeStart { get; init; }

	/// <summary>
	///  Checks the activation every PollInterval until done holds for it, and throws timedOut once the
	///  timeout has passed; for 'upgrade --wait'.
	/// </summary>
	public async Task<Activation> WaitAsync(Func<Activation, bool> done, TimeSpan timeout, CliError timedOut, CancellationToken ct)
	{
		// The deadline is fixed once, so a slow check uses up the timeout rather than extending
		// it.
		var until = UtcNow() + timeout;

		while (true) {
			ct.ThrowIfCancellationRequested();
			// The deadline is checked before each pause, so at least one check follows every wait.
			if (UtcNow() >= until)
				throw new CliErrorException(timedOut);

			var remaining = until - UtcNow();
			// With a 15-minute timeout and a 4-second interval, about 225 checks run; the final
			// pause is cut to what remains.
			await Delay(remaining < PollInterval ? remaining : PollInterval, ct);

			Activation verified = null;
			try {
				verified = await Activations.VerifyAsync(Activations.CurrentId);
			}
			catch (Exception e) when (e is not OperationCanceledException) {
				// A failed check waits for the next round; the deadline above ends the wait eventually
			}

			// When a check fails or returns nothing, the cached Current activation is tested
			// instead.
			var current = verified ?? Activations.Current;
			if (current != null && done(current))
				return current;
		}
	}
}

/// <summary>
///  <c>lordaza account</c> asks the licence service what this computer's plan is and, only where
///  the command line client has a plan of its own, what is left of the free conversions.
/// </summary>
public sealed class AccountCommand : ICliCommand
{
	public IReadOnlyList<string> Examples { get; } = new[] { "lordaza account", "lordaza account --json" };

	public Command Create(CliHost host)
	{
		var command = new Command("account", "Show this computer's Valbera plan, its free conversions and how to upgrade");
		host.SetAction(command, async context => {
			var s = await DescribeAsync(PlanServices.From(context.Core), host.Surface);
			if (context.Json) {
				CliConsole.WriteDocument(s);
			}
			else {
				foreach (var line in Lines(s))
					AlertHelpers.ShowInfo(line);
			}

			return ExitCode.Ok;
		});

		return command;
	}

	/// <summary>
	///  Describes this computer's plan, its free conversions and what to do next.
	/// </summary>
	public static async Task<Document> DescribeAsync(PlanServices services, string surface = "cli")
	{
		// CurrentAsync throws a network error when there is no product, so activation below is
		// never null.
		var (activation, verified) = await services.CurrentAsync();

		var paid = CliPlan.HasPaidPlan(activation);
		// The allowance is shown only for channels where CliPlan.IsClientless holds; for the rest
		// it stays null and is left out of the output.
		var allowance = CliPlan.IsClientless(services.Channel) ? activation.CliAllowance : null;
		var throwaway = services.Environment.IsThrowaway;

		string forUser = null, next = null;
		// A paid plan gets neither a hint nor a next step.
		if (!paid) {
			var q = allowance != null ? $"{allowance.RunsLeft()} of {allowance.Limit} free conversions left. " : "";
			// A throwaway environment is pointed at the licence-key variable instead of upgrade,
			// and gets no Next command, since a plan tied to it would not outlive it.
			forUser = throwaway
				? $"{q}For more, set {LicenseKeyFromEnvironment.Variable} to the licence key of a Valbera plan ({"https://valbera.example/pricing"})."
				: $"{q}Run 'lordaza upgrade' for a link to choose a Valbera plan for this computer.";
			next = throwaway ? null : "lordaza upgrade";
		}

		return new Document {
			Surface = surface,
			Plan = activation.CurrentProduct?.Name,
			Product = activation.CurrentProduct?.Key,
			Anonymous = activation.IsAnonymous,
			Email = activation.IsAnonymous || String.IsNullOrEmpty(activation.Email) ? null : activation.Email,
			CliAllowed = CliPlan.AllowsCli(activation, services.Channel),
			Allowance = allowance is null ? null : new CliAllowance { Used = allowance.Used, Limit = allowance.Limit },
			Activation = verified ? "verified" : "unverified",
			Channel = InstallChannel.Name(services.Channel),
			Throwaway = throwaway,
			ForUser = forUser,
			Next = next
		};
	}

	public static IEnumerable<string> Lines(Document d)
	{
		// An email takes precedence over "(no account)"; DescribeAsync already drops it for
		// anonymous activations.
		yield return "Plan: " + d.Plan + (d.Email is not null ? " (" + d.Email + ")" : d.Anonymous ? " (no account)" : "");
		if (d.Allowance is not null)
			yield return $"Free conversions: {d.Allowance.Used} of {d.Allowance.Limit} used";
		yield return "Command line: " + (d.CliAllowed ? "yes" : "no");
		yield return "Licence check: " + d.Activation;
		yield return "Installed with: " + d.Channel;
		if (d.ForUser is not null)
			yield return d.ForUser;
	}

	public sealed class Document
	{
		/// <summary>
		/// The JSON document's shape; SchemaVersion lets readers detect changes to it.
		/// </summary>
		public int SchemaVersion { get; init; } = 1;
		public string Status { get; init; } = "ok";
		public string Surface { get; init; } = "cli";
		public string Plan { get; init; }
		public string Product { get; init; }
		public bool Anonymous { get; init; }
		public string Email { get; init; }
		public bool CliAllowed { get; init; }
		public CliAllowance Allowance { get; init; }
		public string Activation { get; init; }
		public string Channel { get; init; }
		public bool Throwaway { get; init; }
		public string ForUser { get; init; }
		public string Next { get; init; }
	}
}

/// <summary>
///  <c>lordaza upgrade</c> creates a plan purchase for this computer and hands the person the
///  link.
/// </summary>
public sealed class UpgradeCommand : ICliCommand
{
	/// <summary>
	///  How long 'upgrade --wait' waits for the person to pay before giving up. A purchase takes a
	///  few minutes, so a quarter of an hour is plenty.
	/// </summary>
	public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(15);

	public IReadOnlyList<string> Examples { get; } = new[] { "lordaza upgrade", "lordaza upgrade --wait --json" };

	public Command Create(CliHost host)
	{
		Option<bool> wait = new("--wait")
		{
			Description = "Wait until the plan is active (checks every few seconds), then exit 0"
		};

		Option<bool> open = new("--open")
		{
			Description = "Also open the link in the browser, when there is a desktop"
		};

		Option<TimeSpan?> timeout = new("--timeout")
		{
			Description = "How long --wait waits: seconds, or 90s, 5m, 1h (default 15m; exit 7 after it)",
			HelpName = "duration",
			CustomParser = ConvertCommand.ParseTimeout
		};

		var command = new Command("upgrade", "Get a link to choose a Valbera plan for this computer");
		command.Add(wait);
		command.Add(open);
		command.Add(timeout);

		host.SetAction(command, context => {
			var services = PlanServices.From(context.Core);
			return RunAsync(services, context.Get(wait), context.Get(open), context.Get(timeout) ?? DefaultTimeout, context.Json, context.CancellationToken);
		});

		return command;
	}

	/// <summary>
	///  The purchase does not depend on the person having signed in: the account behind this computer
	///  is enough, the same as anybody paying without an account (docs/cli.md § 'upgrade').
	/// </summary>
	public static async Task<int> RunAsync(PlanServices services, bool wait, bool open, TimeSpan timeout, bool json, CancellationToken ct)
	{
		var (activation, _) = await services.CurrentAsync();

		// An activation that already has a paid plan returns before any purchase code is created.
		if (CliPlan.HasPaidPlan(activation)) {
			var done = "This computer already has a Valbera plan: " + activation.CurrentProduct.Name + ".";
			if (json)
				WriteDone(activation, wait, done);
			else
				AlertHelpers.ShowInfo(done);

			return ExitCode.Ok;
		}

		var buyCode = await services.Account.CreateCliBuyCodeAsync(activation.ActivationId, services.Activations.FingerPrint);
		var whereTo = services.Environment.IsThrowaway
			? $"This agent runs in a container or CI job, which is not a computer to tie a plan to: choose a plan at {"https://valbera.example/pricing"}, " +
				$"then give the agent its licence key as {LicenseKeyFromEnvironment.Variable}. To tie a plan to this machine anyway, open {buyCode.Url}"
			: "Choose a Valbera plan here: " + buyCode.Url;

		var opened = false;
		// The browser opens only when asked, when there is a desktop and when an opener is
		// supplied; the link is printed in every case.
		if (open && services.Environment.HasDesktop && services.OpenBrowser != null) {
			try {
				services.OpenBrowser(buyCode.Url);
				opened = true;
			}
			catch (Exception) {
				// No browser on this machine after all: the link was printed either way
			}
		}

		var data = new
		{
			SchemaVersion = 1,
			Status = wait ? "waiting" : "ok",
			Url = buyCode.Url,
			Code = buyCode.Code,
			ExpiresUtc = buyCode.ExpiresUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
			Opened = opened,
			ForUser = whereTo,
			Next = wait ? null : "lordaza upgrade --wait"
		};

		// With --wait, the first document is written as a single line, because a second one
		// follows when the wait ends.
		if (json) {
			if (wait)
				CliConsole.WriteLineDocument(data);
			else
				CliConsole.WriteDocument(data);
		}
		else {
			AlertHelpers.ShowInfo(whereTo);
			if (wait)
				AlertHelpers.ShowInfo("Waiting for the purchase... (Ctrl-C to stop)");
		}

		if (!wait)
			return ExitCode.Ok;

		// A timeout throws a Timeout error that carries the link and its expiry, so the person can
		// still pay and rerun with --wait.
		var upgraded = await services.WaitAsync(CliPlan.HasPaidPlan, timeout,
			new CliError {
				Code = CliErrorCode.Timeout,
				Message = "No purchase arrived within " + Minutes(timeout) + ".",
				ForUser = $"The plan isn't active yet. The link stays valid until {buyCode.ExpiresUtc:yyyy-MM-dd HH:mm} UTC: {buyCode.Url}",
				UpgradeUrl = buyCode.Url,
				Hint = "Run it again to keep waiting once the person has paid.",
				Next = "lordaza upgrade --wait"
			}, ct);

		if (json)
			WriteDone(upgraded, true, null);
		else
			AlertHelpers.ShowInfo("Done: this computer now has " + upgraded.CurrentProduct?.Name + ".");

		return ExitCode.Ok;
	}

	/// <summary>
	/// 90 seconds becomes "2 minutes" and 30 seconds becomes "30 seconds"; exactly 1 minute uses
	/// the singular.
	/// </summary>
	internal static string Minutes(TimeSpan t) => t.TotalMinutes < 1 ? $"{Math.Round(t.TotalSeconds):0} seconds" : $"{Math.Round(t.TotalMinutes):0} minute{(Math.Round(t.TotalMinutes) == 1 ? "" : "s")}";

	static void WriteDone(Activation activation, bool line, string message)
	{
		var data = new
		{
			SchemaVersion = 1,
			Status = "ok",
			Plan = activation.CurrentProduct?.Name,
			Product = activation.CurrentProduct?.Key,
			Email = String.IsNullOrEmpty(activation.Email) ? null : activation.Email,
			Activation = "verified",
			ForUser = message
		};

		// line selects single-line output for a document that follows the earlier "waiting" one.
		if (line)
			CliConsole.WriteLineDocument(data);
		else
			CliConsole.WriteDocument(data);
	}
}
