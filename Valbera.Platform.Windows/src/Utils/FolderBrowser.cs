using System.Runtime.InteropServices;
using System.Text;

namespace Valbera.Platform.Windows.Utils;

/// <summary>
/// The shell's folder picker, shown on a thread of its own since the shell needs a
/// single-threaded apartment.
/// </summary>
internal static class FolderBrowser
{
	public static Task<string?> ShowAsync(IntPtr owner, string? directory)
	{
		var done = new TaskCompletionSource<string?>();
		var thread = new Thread(() =>
		{
			try
			{
				done.SetResult(Show(owner, directory));
			}
			catch (Exception e)
			{
				done.SetException(e);
			}
		});
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		return done.Task;
	}

	private static string? Show(IntPtr owner, string? directory)
	{
		// The picker opens on the folder given, once it says it is ready.
		NativeMethods.BrowseCallbackProc callback = (hwnd, msg, lParam, data) =>
		{
			if (msg == NativeMethods.BFFM_INITIALIZED && !string.IsNullOrEmpty(directory))
				NativeMethods.SendMessage(hwnd, NativeMethods.BFFM_SETSELECTIONW, (IntPtr)1, directory);
			return 0;
		};

		var displayName = Marshal.AllocHGlobal(260 * sizeof(char));
		try
		{
			var info = new NativeMethods.BROWSEINFO
			{
				hwndOwner = owner,
				pszDisplayName = displayName,
				ulFlags = NativeMethods.BIF_RETURNONLYFSDIRS | NativeMethods.BIF_NEWDIALOGSTYLE,
				lpfn = callback
			};

			var list = NativeMethods.SHBrowseForFolderW(ref info);
			// Cancelled.
			if (list == IntPtr.Zero)
				return null;

			try
			{
				var path = new StringBuilder(260);
				return NativeMethods.SHGetPathFromIDListW(list, path) ? path.ToString() : null;
			}
			finally
			{
				Marshal.FreeCoTaskMem(list);
			}
		}
		finally
		{
			Marshal.FreeHGlobal(displayName);
			GC.KeepAlive(callback);
		}
	}
}
