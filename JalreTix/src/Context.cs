/*
 * Runs the agent's tray application. One toaster manager and one Scheduler are made first, since
 * every input receives the scheduler when it is constructed. Then the hotkey watches read from the
 * user's hotkey file, the message processor and the printer watcher are set up. The tray icon and
 * its menu appear last. Exit undoes part of this and ends the message loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace JalreTix
{
    /// <summary>
    /// The agent's application context: a tray icon, and the three inputs (hotkeys, the message
    /// folder and the virtual printers) feeding one Scheduler.
    /// </summary>
    public class Context : ApplicationContext
    {
        private static readonly string HotkeysConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valbera", "hotkeys.xml");

        private readonly NotifyIcon _trayIcon;
        private readonly IToasterManager _toasterManager;
        private readonly Scheduler _scheduler;
        private readonly MessageProcessor _messageProcessor;
        private readonly PrinterWatcher _printerWatcher;
        private readonly List<HotkeyWatch> _hotkeyWatches = new List<HotkeyWatch>();

        public Context()
        {
            _toasterManager = new WindowsToasterManager();
            _scheduler = new Scheduler(_toasterManager);

            foreach (var config in HotkeyConfig.ReadXml(HotkeysConfigPath))
            {
                // A hotkey that cannot be set up is logged by its text and skipped, so the other
                // hotkeys and the rest of startup still run.
                try
                {
                    _hotkeyWatches.Add(new HotkeyWatch(_scheduler, config, _toasterManager));
                }
                catch (Exception ex)
                {
                    Utils.LogError($"Hotkey '{config.Hotkey}': {ex.Message}");
                }
            }

            _messageProcessor = new MessageProcessor(_scheduler);
            _messageProcessor.Init();

            _printerWatcher = new PrinterWatcher(_scheduler);
            _printerWatcher.Init();

            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Valbera", null, (obj, args) => Utils.StartClient());
            menu.Items.Add("Exit", null, (obj, args) => Exit());

            _trayIcon = new NotifyIcon()
            {
                Icon = Properties.Resources.Valbera,
                Text = "Valbera Agent",
                ContextMenuStrip = menu,
                Visible = true
            };

            // The count includes only the hotkeys whose watch was created.
            Console.WriteLine($"JalreTix started: {_hotkeyWatches.Count} hotkeys, virtual printers on port {_printerWatcher.Port}");
        }

        private void Exit()
        {
            _printerWatcher.Dispose();
            _toasterManager.Clear();
            // Hiding the icon before ExitThread keeps it from lingering in the notification area
            // after the process ends.
            _trayIcon.Visible = false;
            ExitThread();
        }
    }
}
