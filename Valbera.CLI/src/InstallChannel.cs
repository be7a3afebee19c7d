using System;
using System.IO;

namespace Valbera.CLI;

/// <summary>
///  One way of installing and updating Valbera. Valbera can update itself only when it was put on
///  the machine by an installer; a package manager owns the files of a package-managed install, and
///  restoring one by hand puts them back into a state <c>npm ci</c> or a .NET lock file then reports
///  as damaged, so updating there means using the tool that owns the install. Packages declare the
///  channel in a small marker file the build writes next to the assemblies.
/// </summary>
public enum InstallChannelKind
{
	/// <summary>
	///  downloaded by scripts/install.cmd, updates itself
	/// </summary>
	Installer,

	/// <summary>
	///  npm install -g valbera; npm update is the update path
	/// </summary>
	Npm,

	/// <summary>
	///  dotnet tool install -g Valbera; dotnet tool update -g Valbera is the update path
	/// </summary>
	DotnetTool

}

public static class InstallChannel
{
	/// <summary>
	/// The marker file's name, read from the directory the assemblies load from.
	/// </summary>
	public const string FileName = "valbera.channel";

	/// <summary>
	/// Read once per process on first use, so a marker written or changed later is not seen until
	/// the next run.
	/// </summary>
	static readonly Lazy<InstallChannelKind> CurrentChannel = new(() => Read(AppContext.BaseDirectory));

	public static InstallChannelKind Current => CurrentChannel.Value;

	/// <summary>
	///  a missing or unreadable marker is an installer install: the marker is written after the
	///  files it names, so its absence means the files unzipped normally
	/// </summary>
	public static InstallChannelKind Read(string directory)
	{
		// Any failure to locate or read the marker falls back to Installer rather than ending the
		// command.
		try {
			var path = Path.Combine(directory, FileName);
			return File.Exists(path) ? Parse(File.ReadAllText(path)) : InstallChannelKind.Installer;
		}
		catch (Exception e) {
			return InstallChannelKind.Installer;
		}
	}

	public static InstallChannelKind Parse(string value)
	{
		// Case and surrounding whitespace are ignored; null, empty or unknown text means
		// Installer.
		return value?.Trim().ToLowerInvariant() switch {
			"npm" => InstallChannelKind.Npm,
			"dotnet-tool" => InstallChannelKind.DotnetTool,
			_ => InstallChannelKind.Installer
		};
	}

	public static string Name(InstallChannelKind channel) => channel switch {
		InstallChannelKind.Npm => "npm",
		InstallChannelKind.DotnetTool => "dotnet-tool",
		_ => "installer"
	};

	/// <summary>
	/// Only Installer updates itself; every other channel belongs to a package manager.
	/// </summary>
	public static bool IsPackageManaged(InstallChannelKind channel) =>
		channel != InstallChannelKind.Installer;

	/// <summary>
	///  The command that updates this kind of install, or null when Valbera updates itself.
	/// </summary>
	public static string UpdateCommand(InstallChannelKind channel) => channel switch {
		InstallChannelKind.Npm => "npm update -g valbera",
		InstallChannelKind.DotnetTool => "dotnet tool update -g Valbera",
		_ => null
	};

	/// <summary>
	///  The line the login banner and doctor print when a newer Valbera is out: points at the package
	///  manager's update for a package-managed install, where running 'valbera update' would have
	///  Valbera replace files the package manager owns, and at 'valbera update' otherwise.
	/// </summary>
	public static string UpdateHint(InstallChannelKind channel, Version latestVersion) =>
		IsPackageManaged(channel)
			? $"Valbera {latestVersion} is available. Update with: {UpdateCommand(channel)}"
			: $"Valbera {latestVersion} is available. Use command 'update' to update.";
}
