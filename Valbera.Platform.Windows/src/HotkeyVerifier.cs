using Valbera.Platform.Windows.Utils;

namespace Valbera.Platform.Windows;

/// <summary>
/// Tells whether a hotkey such as "Ctrl+Shift+P" is free, by taking it for the window given and
/// handing it straight back. Only Windows has hotkeys for the agent to take.
/// </summary>
public class HotkeyVerifier : IHotkeyVerifier
{
	// Any id will do: the hotkey is released before anything else can ask for it.
	private const int VerifyId = 0xBFFF;

	private static readonly Dictionary<string, uint> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
	{
		["Back"] = 0x08, ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["Return"] = 0x0D,
		["Pause"] = 0x13, ["Escape"] = 0x1B, ["Esc"] = 0x1B, ["Space"] = 0x20,
		["PageUp"] = 0x21, ["Prior"] = 0x21, ["PageDown"] = 0x22, ["Next"] = 0x22,
		["End"] = 0x23, ["Home"] = 0x24, ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
		["PrintScreen"] = 0x2C, ["Snapshot"] = 0x2C, ["Insert"] = 0x2D, ["Delete"] = 0x2E, ["Del"] = 0x2E,
	};

	public bool Verify(string aKeyGestureString, IntPtr windowHandle)
	{
		if (!OperatingSystem.IsWindows() || !TryParse(aKeyGestureString, out var modifiers, out var key))
			return false;

		if (!NativeMethods.RegisterHotKey(windowHandle, VerifyId, modifiers | NativeMethods.MOD_NOREPEAT, key))
			return false;

		NativeMethods.UnregisterHotKey(windowHandle, VerifyId);
		return true;
	}

	/// <summary>
	/// Reads "Ctrl+Alt+C" into Win32 modifier flags and a virtual-key code. The key is the last
	/// part: a letter, a digit ("5" or "D5"), "NumPad5", "F1" to "F24" or a named key.
	/// </summary>
	public static bool TryParse(string gesture, out uint modifiers, out uint key)
	{
		modifiers = 0;
		key = 0;
		var parts = (gesture ?? "").Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 0)
			return false;

		foreach (var part in parts[..^1])
		{
			switch (part.ToLowerInvariant())
			{
				case "ctrl": case "control": modifiers |= NativeMethods.MOD_CONTROL; break;
				case "alt": modifiers |= NativeMethods.MOD_ALT; break;
				case "shift": modifiers |= NativeMethods.MOD_SHIFT; break;
				case "win": case "meta": case "windows": modifiers |= NativeMethods.MOD_WIN; break;
				default: return false;
			}
		}

		var name = parts[^1];
		if (name.Length == 2 && (name[0] == 'D' || name[0] == 'd') && char.IsAsciiDigit(name[1]))
			name = name.Substring(1);

		if (name.Length == 1 && (char.IsAsciiLetter(name[0]) || char.IsAsciiDigit(name[0])))
			key = char.ToUpperInvariant(name[0]);
		else if (name.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && name.Length == 7 && char.IsAsciiDigit(name[6]))
			key = 0x60u + (uint)(name[6] - '0');
		else if ((name[0] == 'F' || name[0] == 'f') && int.TryParse(name.AsSpan(1), out var number) && number is >= 1 and <= 24)
			key = 0x70u + (uint)(number - 1);
		else if (!NamedKeys.TryGetValue(name, out key))
			return false;

		return true;
	}
}
