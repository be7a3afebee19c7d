/*
 * Binds one configured hotkey to a recipe run on the files currently selected. When the key fires,
 * the handler clears the clipboard, sends Ctrl+C to the focused window and polls for a file drop
 * list. It then hands the copied paths to the scheduler as an AgentMessage or starts a client
 * through Utils, depending on RunInAgent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace JalreTix
{
    public class HotkeyWatch
    {
        private HotkeyConfig _config;
        private Scheduler _scheduler;

        public HotkeyWatch(Scheduler scheduler, HotkeyConfig config, IToasterManager toasterManager)
        {
            _scheduler = scheduler;
            _config = config;

            // Registration happens in the constructor, so the callback can fire as soon as the
            // object exists.
            HotkeyManager.RegisterHotKey(config.Hotkey, OnHotKey);
        }

        private void OnHotKey()
        {
            try
            {
                Clipboard.Clear();
                // Up to five Ctrl+C attempts, 200 ms apart, give the foreground application time
                // to fill the clipboard, so the wait is at most about one second.
                for (var i = 0; i < 5; ++i)
                {
                    SendKeys.SendWait("^c");
                    Thread.Sleep(200);
                    // Clipboard access can throw while another process holds it, so a failed check
                    // just moves on to the next attempt.
                    try
                    {
                        if (Clipboard.ContainsFileDropList())
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                // Does the clipboard contain a file path list
                if (Clipboard.ContainsFileDropList())
                {
                    // Get the list of paths that are in the clipboard
                    System.Collections.Specialized.StringCollection files = Clipboard.GetFileDropList();
                    string[] paths = new string[files.Count];

                    // Copy files list to local string array
                    files.CopyTo(paths, 0);

                    // Start client for Valbera recipe
                    if (_config.RunInAgent)
                    {
                        _scheduler.EnqueueMessage(new AgentMessage()
                        {
                            RecipePath = _config.Recipe,
                            FileInputPaths = new List<string>(paths),

                        });
                    }
                    else
                    {
                        Utils.StartClient(new List<string>(paths), _config.Recipe);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
