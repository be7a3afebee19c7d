/*
 * Declares the user32 and shell32 entry points, their flag values and the BROWSEINFO layout that
 * HotkeyVerifier, FolderBrowser, TriggerFolderService and WindowsPlatformService call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Valbera.Platform.Windows.Utils;

/// <summary>
/// The Win32 calls the platform service makes. Callers reach them only on Windows.
/// </summary>
internal static class NativeMethods
{
	public const uint MOD_ALT = 0x0001;
	public const uint MOD_CONTROL = 0x0002;
	public const uint MOD_SHIFT = 0x0004;
	public const uint MOD_WIN = 0x0008;
	/// <summary>
	/// HotkeyVerifier adds this to every registration, so holding the keys down does not repeat the
	/// hotkey.
	/// </summary>
	public const uint MOD_NOREPEAT = 0x4000;

	public const int SHCNE_UPDATEDIR = 0x00001000;
	public const uint SHCNF_PATHW = 0x0005;

	public const uint BIF_RETURNONLYFSDIRS = 0x0001;
	public const uint BIF_NEWDIALOGSTYLE = 0x0040;
	public const uint BFFM_INITIALIZED = 1;
	/// <summary>
	/// Sent with wParam 1, so lParam is read as a path string, not an item id list.
	/// </summary>
	public const uint BFFM_SETSELECTIONW = 0x0467;

	/// <summary>
	/// Native code keeps only a pointer to the delegate, so it must stay alive while the picker is
	/// open; FolderBrowser calls GC.KeepAlive for this.
	/// </summary>
	public delegate int BrowseCallbackProc(IntPtr hwnd, uint msg, IntPtr lParam, IntPtr data);

	/// <summary>
	/// The fields match the Win32 structure in order, and Unicode marshals lpszTitle as a wide
	/// string.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct BROWSEINFO
	{
		public IntPtr hwndOwner;
		public IntPtr pidlRoot;
		public IntPtr pszDisplayName;
		public string lpszTitle;
		public uint ulFlags;
		public BrowseCallbackProc lpfn;
		public IntPtr lParam;
		public int iImage;
	}

	[DllImport("user32.dll", SetLastError = true)]
	public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

	[DllImport("user32.dll", SetLastError = true)]
	public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

	[DllImport("user32.dll")]
	public static extern bool SetForegroundWindow(IntPtr hWnd);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, string lParam);

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	public static extern void SHChangeNotify(int wEventId, uint uFlags, string dwItem1, IntPtr dwItem2);

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	public static extern IntPtr SHBrowseForFolderW(ref BROWSEINFO lpbi);

	/// <summary>
	/// pszPath needs room for 260 characters; FolderBrowser passes a builder of that size.
	/// </summary>
	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	public static extern bool SHGetPathFromIDListW(IntPtr pidl, StringBuilder pszPath);
}
