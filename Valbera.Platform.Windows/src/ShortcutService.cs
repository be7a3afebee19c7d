namespace Valbera.Platform.Windows;

/// <summary>
/// A desktop shortcut that starts Valbera on a saved recipe with the files dropped on it, or hands
/// them to the agent. The .lnk file is made by the Windows shell.
/// </summary>
public class ShortcutService : IShortcutService
{
	public Task CreateShortcut(string name, bool runInAgent, string recipePath)
	{
		var target = Environment.ProcessPath!;
		var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");

		var shellType = Type.GetTypeFromProgID("WScript.Shell")
			?? throw new PlatformNotSupportedException("Desktop shortcuts need the Windows shell.");
		dynamic shell = Activator.CreateInstance(shellType)!;
		dynamic link = shell.CreateShortcut(path);
		link.TargetPath = target;
		link.Arguments = Arguments(runInAgent, recipePath);
		link.WorkingDirectory = Path.GetDirectoryName(target);
		link.IconLocation = target + ",0";
		link.Save();
		return Task.CompletedTask;
	}

	/// <summary>
	/// The program arguments the shortcut starts Valbera with; the shell adds the dropped files
	/// after them.
	/// </summary>
	public static string Arguments(bool runInAgent, string recipePath)
	{
		return $"-recipe=\"{recipePath}\" -run" + (runInAgent ? " -run-in-agent" : "");
	}
}
