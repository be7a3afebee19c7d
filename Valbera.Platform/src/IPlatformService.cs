using Valbera.Integration;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Valbera.Platform
{
    public interface IPlatformService : Core.Settings.ISettingsUpgrader, Core.IFingerPrintService
    {
        Feature GetFeatures();
        /// <summary>
        /// A combined mask counts only when every one of its bits is present; None always passes,
        /// since None &amp; x equals None.
        /// </summary>
        public bool HasFeature(Feature feature) => (feature & this.GetFeatures()) == feature;
        /// <summary>
        /// True when at least one argument passes HasFeature's all-bits test; an empty argument
        /// list gives false.
        /// </summary>
        public bool HasAnyFeature(params Feature[] features) => features.Any(feature => (feature & this.GetFeatures()) == feature);
        string GetPlatform();
        void OpenFolderWithFileSelected(string path);
        public string GetDocumentsPath() => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        public string GetDesktopPath() => Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        public void OpenWebpage(string url)
        {
            try
            {
                // Hands the URL to the "open" command as a separate argument; any failure to
                // launch is swallowed, so callers get no signal that nothing opened.
                Process.Start("open", new[] { url });
            }
            catch (Exception)
            {
                // void
            }
        }
        public void OpenFile(string path)
        {
            var info = new FileInfo(path);
            // A missing file is ignored without any error.
            if (info.Exists)
            {
                try
                {
                    var process = new Process
                    {
                        StartInfo =
                        {
                            FileName = info.FullName,
                            Verb = "",
                            UseShellExecute = true
                        }
                    };
                    process.Start();
                }
                catch (Exception)
                {
                    // void
                }
            }
        }
        IHotkeyVerifier GetHotkeyVerifier();
        IShortcutService GetShortcutService();
        ITriggerFolderService GetTriggerFolderService();
        ICliAliasService GetCliAliasService();
        IFontResolver GetFontResolver();
        /// <summary>
        /// Defaults to null, so callers must handle platforms that offer no virtual printers.
        /// </summary>
        IVirtualPrinterService? GetVirtualPrinterService() => null;
        void SetupAgent();
        void KillAgent();
        void SetForegroundWindow(IntPtr hwnd);
        Task RunUpdate(string packagePath, string args = null);
        public bool IsAgentRunning()
        {
            // Matches by process name only, so any process with that name counts, including one
            // started by another user.
            return Process.GetProcessesByName("JalreTix").Any();
        }
        public string GetAgentExecutablePath()
        {
            // The agent is expected beside the running executable; this throws if the main module
            // is unavailable.
            return Path.Combine(
                Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),
                "JalreTix.exe");
        }
        public void StartAgent()
        {
            try
            {
                // Launch failures are swallowed; check IsAgentRunning afterwards to confirm the
                // start.
                Process.Start(GetAgentExecutablePath());
            }
            catch (Exception)
            {
                // void
            }
        }
        /// <summary>
        /// Defaults to false, so an update is treated as accepted unless a platform overrides this.
        /// </summary>
        public bool UpdateDeclined => false;
    }

    /// <summary>
    /// Each member is a distinct bit so features can be combined and tested with bitwise masks.
    /// </summary>
    [Flags]
    public enum Feature
    {
        None              = 0,
        Hotkeys           = 1 << 0,
        Shortcuts         = 1 << 1,
        TriggerFolders    = 1 << 2,
        CliAlias          = 1 << 3,
        VirtualPrinters   = 1 << 4
    }

    public interface ICliAliasService
    {
        void AddAlias(string alias, string recipePath);
        void RemoveAlias(string alias);
        string[] GetAliases();
        bool AliasExists(string alias);
    }

    public interface IHotkeyVerifier
    {
        bool Verify(string aKeyGestureString, IntPtr windowHandle);
    }

    public interface IShortcutService
    {
        Task CreateShortcut(string name, bool runInAgent, string recipePath);
    }

    public interface ITriggerFolderService
    {
        void SetFolderIcon(string folderPath);
        void RemoveFolderIcon(string folderPath);
    }

    public interface IVirtualPrinterService
    {
        /// <summary>
        /// Installs a virtual printer named <paramref name="printerName"/> bound to <paramref name="ippUrl"/>,
        /// scoped to the user identified by <paramref name="userSid"/>. May prompt for elevation.
        /// Returns low-level diagnostic info on failure, or <c>null</c> on success.
        /// </summary>
        Task<string?> AddAsync(string printerName, string ippUrl, string userSid, bool elevate = true);

        /// <summary>
        /// Removes the named printers (and their ports). May prompt for elevation.
        /// Returns low-level diagnostic info on failure, or <c>null</c> on success.
        /// Removing in-flight printers is the caller's responsibility — drain first.
        /// </summary>
        Task<string?> RemoveAsync(System.Collections.Generic.IReadOnlyCollection<string> printerNames, bool elevate = true);

        /// <summary>True if an installed printer with the given name exists, regardless of who owns it.</summary>
        bool Exists(string printerName);

        /// <summary>Names of installed printers owned by the current user, for startup reconciliation.</summary>
        string[] List();

        /// <summary>Returns the current user's SID in PowerShell's <c>O:&lt;SID&gt;</c> format.</summary>
        string CurrentUserSid();
    }
}
