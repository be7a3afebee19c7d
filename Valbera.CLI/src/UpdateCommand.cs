/*
 * Compares the running version with the latest one the update service reports, stopping early with
 * a message for managed installations, for no newer version, and for package-managed channels,
 * which get their channel's update hint. Otherwise it downloads the installer behind a progress
 * bar and hands it to the platform service to run. Each outcome is reported either as a JSON
 * document through the shared local helper or as an info message.
 */
using System.CommandLine;

using Valbera.CLI.Progress;
using Valbera.Core;

namespace Valbera.CLI;

/// <summary>
/// Installs the latest version of Valbera if there is one, and says so if there is not.
/// </summary>
/// <remarks>
/// Managed installations and package-managed channels are not updated in place; the latter are told the channel's
/// own update command instead.
/// </remarks>
public sealed class UpdateCommand : ICliCommand
{
	public Command Create(CliHost host)
	{
		var command = new Command("update", "Install the latest version of Valbera");

		host.SetAction(command, async context =>
		{
			var core = context.Core;

			var current = CoreUtils.GetApplicationVersion();
			var latest = await core.UpdateService.GetLatestVersion();

			var channel = InstallChannel.Current;

			// Every JSON reply goes through this helper; updateAvailable is filled only when
			// latest has a version strictly above current, so 2.1 against 2.0 gives "2.1" and 2.0
			// against 2.0 gives null.
			void answer(string status, bool installed, string message) =>
				CliConsole.WriteDocument(new
				{
					schemaVersion = 1,
					status,
					currentVersion = current?.ToString(),
					latestVersion = latest?.Version?.ToString(),
					updateAvailable = latest?.Version is not null && latest.Version > current ? latest.Version.ToString() : null,
					channel = InstallChannel.Name(channel),
					updateCommand = InstallChannel.UpdateCommand(channel),
					installed,
					message
				});

			// This check comes before the version comparison, so a managed installation reports
			// only that it is managed, even when a newer version exists.
			if (core.UpdateService.IsManaged)
			{
				if (context.Json)
					answer("ok", false, "Updates for Valbera are managed by your organisation.");
				else
					AlertHelpers.ShowInfo("Updates for Valbera are managed by your organisation.");
				return 0;
			}

			// A missing latest result or version is treated as up to date rather than as an error.
			if (latest?.Version is null || latest.Version <= current)
			{
				if (context.Json)
					answer("ok", false, "The latest version of Valbera is already installed on this machine.");
				else
					AlertHelpers.ShowInfo("The latest version of Valbera is already installed on this machine.");
				return 0;
			}

			if (InstallChannel.IsPackageManaged(channel))
			{
				var hint = InstallChannel.UpdateHint(channel, latest.Version);
				if (context.Json)
					answer("ok", false, hint);
				else
					AlertHelpers.ShowInfo(hint);
				return 0;
			}

			AlertHelpers.ShowInfo($"Valbera {latest.Version} is available.");

			// The bar is hidden for JSON output or a non-interactive console; the manager is
			// disposed once the installer has been started.
			using (var manager = new ProgressBarManager(false, context.Json || !CliConsole.IsInteractive, 0))
			{
				var bar = manager.Spawn("Downloading...");
				string installerPath;
				try
				{
					installerPath = await core.UpdateService.DownloadUpdate(latest, bar.AsProgress<int>());
				}
				catch (InvalidDataException e)
				{
					// A download that is not an installer, or not signed by Valbera, is refused and
					// nothing is run.
					throw new CliErrorException(new()
					{
						Code = CliErrorCode.JobFailed,
						Message = e.Message,
						Hint = "Download it from https://vendor.example/download.",
						Url = "https://vendor.example/download"
					});
				}
				await core.PlatformService.RunUpdate(installerPath, null);
			}

			// The flag is read only after RunUpdate returns, so a declined update fails with
			// JobFailed instead of reporting installed.
			if (core.PlatformService.UpdateDeclined)
				throw new CliErrorException(new()
				{
					Code = CliErrorCode.JobFailed,
					Message = $"Valbera could not install {latest.Version} itself.",
					Hint = "Download it from https://vendor.example/download.",
					Url = "https://vendor.example/download"
				});

			if (context.Json)
				answer("ok", true, $"Valbera {latest.Version} is being installed.");
			return 0;
		});

		return command;
	}

	public IReadOnlyList<string> Examples { get; } = new[]
	{
		"lordaza update",
		"lordaza update --json"
	};
}
