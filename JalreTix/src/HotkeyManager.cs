using System.Windows.Forms;

namespace JalreTix
{
    /// <summary>
    /// Stand-in for the Windows global hotkeys (a host call, not rebuilt here): each hotkey text,
    /// e.g. "Ctrl+Alt+C", is read into its keys and kept with its action. No keys are caught from
    /// other programs, so no action runs by itself.
    /// </summary>
    public static class HotkeyManager
    {
        static readonly Dictionary<Keys, Action> _hotkeys = new();

        /// <summary>Throws for a hotkey text that names no keys.</summary>
        public static void RegisterHotKey(string hotkey, Action action)
        {
            var keys = (Keys)new KeysConverter().ConvertFromInvariantString(hotkey);
            lock (_hotkeys) _hotkeys[keys] = action;
        }
    }
}
