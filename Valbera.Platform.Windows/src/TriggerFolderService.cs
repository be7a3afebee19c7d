using Valbera.Platform.Custom;
using Valbera.Platform.Windows.Utils;

namespace Valbera.Platform.Windows;

/// <summary>
/// Marks a trigger folder with Valbera's icon, and the shell is told to show the change.
/// </summary>
public class TriggerFolderService : ITriggerFolderService
{
	public void SetFolderIcon(string folderPath)
	{
		FolderIcon.Set(folderPath, Environment.ProcessPath + ",0");
		Refresh(folderPath);
	}

	public void RemoveFolderIcon(string folderPath)
	{
		FolderIcon.Remove(folderPath);
		Refresh(folderPath);
	}

	private static void Refresh(string folderPath)
	{
		if (OperatingSystem.IsWindows())
			NativeMethods.SHChangeNotify(NativeMethods.SHCNE_UPDATEDIR, NativeMethods.SHCNF_PATHW, folderPath, IntPtr.Zero);
	}
}
