using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;

using Microsoft.Win32;

namespace Valbera.Platform.Windows;

/// <summary>
/// Printers are added through Microsoft's IPP class driver, which needs nothing but a
/// print queue URL.
///
/// A printer's access rights are set explicitly when it is added, so that only the
/// Administrators group and the person who added it may use or manage it, rather than
/// trusting the default.
///
/// Adding and removing printers needs admin rights, which the agent has no need to keep,
/// so the script runs with the system's own PowerShell and, unless told otherwise, asks
/// for elevation.
/// </summary>
public class VirtualPrinterService : IVirtualPrinterService
{
	public const string IppClassDriver = "Microsoft IPP Class Driver";

	// Every printer Valbera adds is named with this prefix. It is how a printer is told
	// apart from one the person installed for themselves.
	public const string NamePrefix = "Valbera – ";

	private const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers";

	// Answering the elevation prompt may take a while. After this the script is stopped.
	private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

	public Task<string?> AddAsync(string printerName, string ippUrl, string userSid, bool elevate = true)
	{
		return RunAsync(AddScript(printerName, ippUrl, userSid), elevate);
	}

	public Task<string?> RemoveAsync(IReadOnlyCollection<string> printerNames, bool elevate = true)
	{
		// Only printers that still exist are passed on, so that nothing is elevated when there is
		// nothing to remove. An empty or fully absent list returns null without running
		// PowerShell.
		var present = printerNames.Where(Exists).ToArray();
		return present.Length == 0 ? Task.FromResult<string?>(null) : RunAsync(RemoveScript(present), elevate);
	}

	public bool Exists(string printerName)
	{
		using var key = Registry.LocalMachine.OpenSubKey(PrintersKey + "\\" + printerName);
		return key != null;
	}

	public string[] List()
	{
		using var printers = Registry.LocalMachine.OpenSubKey(PrintersKey);
		if (printers == null)
			return Array.Empty<string>();

		// Both the name prefix and the IPP class driver must match, so a printer the person added
		// with the same prefix but another driver is left out.
		return printers.GetSubKeyNames()
			.Where(name => name.StartsWith(NamePrefix, StringComparison.Ordinal))
			.Where(name =>
			{
				using var printer = printers.OpenSubKey(name);
				return string.Equals(printer?.GetValue("Printer Driver") as string,
					IppClassDriver, StringComparison.OrdinalIgnoreCase);
			})
			.ToArray();
	}

	public string? CurrentUserSid()
	{
		return WindowsIdentity.GetCurrent().User?.Value;
	}

	/// <summary>
	/// A printer's access rights. The Administrators group and the SID given — the person
	/// signed in — are the only ones granted access to the printer and its documents.
	/// </summary>
	public static string Sddl(string userSid)
	{
		// Owner and group are both SYSTEM. Administrators get full printer and document rights,
		// while the user can print, read permissions and manage documents.
		return "G:SYD:"
			+ "(A;;LCSWSDRCWDWO;;;BA)"
			+ "(A;OIIO;RPWPSDRCWDWO;;;BA)"
			+ $"(A;;SWRC;;;{userSid})"
			+ $"(A;CIIO;RC;;;{userSid})"
			+ $"(A;OIIO;RPWPSDRCWDWO;;;{userSid})";
	}

	public static string AddScript(string printerName, string ippUrl, string userSid)
	{
		// The SID goes into the SDDL unquoted, so anything that does not look like a SID is
		// refused before it can change the access rules.
		if (string.IsNullOrEmpty(userSid) || !userSid.StartsWith("S-1-", StringComparison.Ordinal))
			throw new ArgumentException("Not a SID.", nameof(userSid));

		// The driver is installed only when it is missing, because Add-Printer needs it to be
		// present first.
		return
			$"if (-not (Get-PrinterDriver -Name '{IppClassDriver}' -ErrorAction SilentlyContinue)) {{ Add-PrinterDriver -Name '{IppClassDriver}' }}\r\n" +
			$"Add-Printer -Name {Quote(printerName)} -IppURL {Quote(ippUrl)}\r\n" +
			$"Set-Printer -Name {Quote(printerName)} -PermissionSDDL {Quote(Sddl(userSid))}";
	}

	public static string RemoveScript(IEnumerable<string> printerNames)
	{
		var builder = new StringBuilder();
		foreach (var name in printerNames)
			builder.AppendLine($"Remove-Printer -Name {Quote(name)} -ErrorAction SilentlyContinue");

		return builder.ToString();
	}

	public static string Quote(string value)
	{
		// PowerShell also ends a single-quoted string at the typographic single quotes.
		var escaped = new StringBuilder(value.Length + 2);
		foreach (var c in value)
		{
			// Doubling a quote escapes it inside a single-quoted PowerShell string, and the
			// typographic single quotes are doubled too. For example, O'Brien becomes 'O''Brien'.
			if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
				escaped.Append(c);
			escaped.Append(c);
		}

		return "'" + escaped + "'";
	}

	private static async Task<string?> RunAsync(string script, bool elevate)
	{
		// A new GUID for each run keeps concurrent calls from reading each other's error file.
		var errorFile = Path.Combine(Path.GetTempPath(), $"valbera-printer-{Guid.NewGuid():N}.txt");

		// A failure's message is written to a file that is read back afterwards; the exit
		// code tells success from failure.
		var wrapped =
			"$ErrorActionPreference = 'Stop'\r\n" +
			"try {\r\n" +
			script + "\r\n" +
			"  exit 0\r\n" +
			"} catch {\r\n" +
			$"  [IO.File]::WriteAllText({Quote(errorFile)}, $_.Exception.Message)\r\n" +
			"  exit 1\r\n" +
			"}";

		// The script goes over encoded, so no space or quote in a printer name can break
		// the command line.
		var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));

		var start = new ProcessStartInfo
		{
			FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
			Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded,
			UseShellExecute = elevate,
			CreateNoWindow = true,
			WindowStyle = ProcessWindowStyle.Hidden
		};

		if (elevate)
			start.Verb = "runas";

		try
		{
			using var process = Process.Start(start);
			if (process == null)
				return "Windows did not start PowerShell.";

			using var cts = new CancellationTokenSource(Timeout);
			try
			{
				await process.WaitForExitAsync(cts.Token);
			}
			catch (OperationCanceledException)
			{
				// The process may already have exited between the timeout and the kill, so a
				// failure here is ignored.
				try { process.Kill(); } catch (Exception) { }
				return "Windows did not answer in time.";
			}

			if (process.ExitCode == 0)
				return null;

			// The error file is only there when the catch block ran. Any other non-zero exit falls
			// back to reporting the exit code.
			return File.Exists(errorFile) ? File.ReadAllText(errorFile).Trim() : $"PowerShell exited with {process.ExitCode}.";
		}
		catch (Win32Exception e) when (e.NativeErrorCode == 1223)
		{
			// The person said no.
			return "Windows did not get permission to change printers.";
		}
		catch (Exception e)
		{
			return e.Message;
		}
		finally
		{
			// This runs on every path, including timeout and refusal, so no error file is left
			// behind in the temp folder.
			try { File.Delete(errorFile); } catch (Exception) { }
		}
	}
}
