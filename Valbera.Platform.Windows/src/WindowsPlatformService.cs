using System.ComponentModel;
using System.Diagnostics;

using Microsoft.Win32;

using Valbera.Core;
using Valbera.Integration;
using Valbera.Platform.Common;
using Valbera.Platform.Windows.Utils;

namespace Valbera.Platform.Windows;

/// <summary>
/// The platform service the CLI and the desktop app create. Hotkeys, shortcuts, trigger folders,
/// CLI aliases and virtual printers are offered on Windows only; what a job asks of it anywhere
/// (platform name, fingerprint, folders, fonts, opening pages and files) runs on every system.
/// </summary>
public class WindowsPlatformService : IPlatformService
{
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string FontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
	private const string AgentName = "JalreTix";

	private readonly FontResolver _fontResolver = new(ListFonts);

	/// <summary>Set when the person refused to let the installer run.</summary>
	public bool UpdateDeclined { get; private set; }

	public Feature GetFeatures()
	{
		return OperatingSystem.IsWindows()
			? Feature.Hotkeys | Feature.Shortcuts | Feature.TriggerFolders | Feature.CliAlias | Feature.VirtualPrinters
			: Feature.None;
	}

	public string GetPlatform() => CoreUtils.GetPlatform();

	public string GetFingerPrint()
	{
		return FingerPrint.Of(OperatingSystem.IsWindows() ? WindowsMachineGuid() : FingerPrint.UnixMachineId(), Environment.MachineName);
	}

	private static string? WindowsMachineGuid()
	{
		// The 64-bit view, where Windows keeps the id, also from a 32-bit process.
		using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
		using var cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
		return cryptography?.GetValue("MachineGuid") as string;
	}

	public void OpenWebpage(string url)
	{
		try
		{
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
		}
		catch (Exception)
		{
			// void
		}
	}

	public void OpenFolderWithFileSelected(string path)
	{
		try
		{
			if (OperatingSystem.IsWindows())
				Process.Start("explorer.exe", "/select,\"" + path + "\"");
			else
				Process.Start(new ProcessStartInfo(Path.GetDirectoryName(Path.GetFullPath(path))!) { UseShellExecute = true });
		}
		catch (Exception)
		{
			// void
		}
	}

	/// <summary>
	/// The shell's folder picker, owned by the window given. Null when cancelled, and off Windows,
	/// where there is no such picker.
	/// </summary>
	public Task<string?> ShowOpenFolderDialogAsync(IntPtr? owner, string directory)
	{
		return OperatingSystem.IsWindows()
			? FolderBrowser.ShowAsync(owner ?? IntPtr.Zero, directory)
			: Task.FromResult<string?>(null);
	}

	public IHotkeyVerifier GetHotkeyVerifier() => new HotkeyVerifier();

	public IShortcutService GetShortcutService() => new ShortcutService();

	public ITriggerFolderService GetTriggerFolderService() => new TriggerFolderService();

	public ICliAliasService GetCliAliasService() => new CliAliasService();

	public IFontResolver GetFontResolver() => _fontResolver;

	public IVirtualPrinterService? GetVirtualPrinterService()
	{
		// The printers command reads null as "not on this system".
		return OperatingSystem.IsWindows() ? new VirtualPrinterService() : null;
	}

	/// <summary>
	/// Starts the agent with the person's session from now on, and now if it is not running.
	/// </summary>
	public void SetupAgent()
	{
		IPlatformService platform = this;
		if (OperatingSystem.IsWindows())
		{
			using var run = Registry.CurrentUser.CreateSubKey(RunKey);
			run.SetValue(AgentName, "\"" + platform.GetAgentExecutablePath() + "\"");
		}

		if (!platform.IsAgentRunning())
			platform.StartAgent();
	}

	public void KillAgent()
	{
		foreach (var process in Process.GetProcessesByName(AgentName))
		{
			try
			{
				process.Kill();
			}
			catch (Exception)
			{
				// It ended already, or belongs to someone else.
			}
			finally
			{
				process.Dispose();
			}
		}
	}

	public void SetForegroundWindow(IntPtr hwnd)
	{
		if (OperatingSystem.IsWindows())
			NativeMethods.SetForegroundWindow(hwnd);
	}

	/// <summary>
	/// Starts the downloaded installer and returns; the installer takes over from there.
	/// </summary>
	public Task RunUpdate(string packagePath, string args = null)
	{
		UpdateDeclined = false;
		var start = new ProcessStartInfo(packagePath, args ?? "") { UseShellExecute = OperatingSystem.IsWindows() };
		try
		{
			// Off Windows the package is a program of its own, such as an AppImage.
			if (!OperatingSystem.IsWindows())
				File.SetUnixFileMode(packagePath, File.GetUnixFileMode(packagePath) | UnixFileMode.UserExecute);

			Process.Start(start)?.Dispose();
		}
		catch (Win32Exception e) when (e.NativeErrorCode == 1223)
		{
			// The person said no when Windows asked to let the installer change the system.
			UpdateDeclined = true;
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// The installed fonts: on Windows those the registry lists for the machine and for the person,
	/// and the files in the fonts folders; elsewhere the files in the usual font folders.
	/// </summary>
	private static IEnumerable<KeyValuePair<string, string>> ListFonts()
	{
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		var systemFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
		if (!OperatingSystem.IsWindows())
			return FontResolver.FontFiles(new[] { systemFonts, "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".local", "share", "fonts"), Path.Combine(home, ".fonts") }.Distinct());

		var userFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
		return RegistryFonts(Registry.LocalMachine, systemFonts)
			.Concat(RegistryFonts(Registry.CurrentUser, userFonts))
			.Concat(FontResolver.FontFiles(new[] { systemFonts, userFonts }))
			.ToList();
	}

	private static IEnumerable<KeyValuePair<string, string>> RegistryFonts(RegistryKey hive, string folder)
	{
		using var fonts = hive.OpenSubKey(FontsKey);
		if (fonts == null)
			return Array.Empty<KeyValuePair<string, string>>();

		// A value is a file in the fonts folder, or a full path for fonts installed elsewhere.
		return fonts.GetValueNames()
			.Select(name => (Name: name, File: fonts.GetValue(name) as string))
			.Where(font => !string.IsNullOrEmpty(font.File))
			.Select(font => new KeyValuePair<string, string>(font.Name, Path.Combine(folder, font.File!)))
			.ToList();
	}
}
