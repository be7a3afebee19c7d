/*
 * Shows Windows toast notifications for a recipe starting, finishing and failing, and reacts to
 * the Show in Folder button. Every toast clears the notification history first. File lists show
 * only the first path plus a count of the rest. The button carries the first path back to the
 * activation handler, which opens Explorer with that file selected.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows.Forms;

namespace JalreTix
{
    public interface IToasterManager
    {
        void StartedToaster(string recipeName, List<string> inputPaths);
        void FinishedToaster(string recipeName, List<CliJobResult> jobResult);
        void FailedToaster(string recipeName, string message);
        void Clear();
    }

    public class WindowsToasterManager : IToasterManager
    {
        /// <summary>
        /// The handler acts only on the arguments added by the files overload of DisplayToast:
        /// action=ShowInFolder and path. Other activations are ignored.
        /// </summary>
        public WindowsToasterManager()
        {
            // Listen to notification activation
            ToastNotificationManagerCompat.OnActivated += toastArgs =>
            {
                // Obtain the arguments from the notification
                ToastArguments args = ToastArguments.Parse(toastArgs.Argument);

                if (args != null)
                {
                    if (args.Contains("action"))
                    {
                        if (args.Get("action") == "ShowInFolder")
                        {
                            Utils.OpenFolderWithFileSelected(args.Get("path"));
                        }
                    }
                }
            };
        }

        public void StartedToaster(string recipeName, List<string> inputPaths)
        {
            this.DisplayToast("Recipe '" + recipeName + "' Started", inputPaths);
        }


        public void FinishedToaster(string recipeName, List<CliJobResult> jobResult)
        {
            // Only the first result decides whether a label is shown instead of files.
            CliJobResult job = jobResult.FirstOrDefault();
            string header = "Recipe '" + recipeName + "' Finished";

            // An empty result list leaves job null and falls through to the file list, which then
            // has no files. The toast shows just the header.
            if (job != null && job.OutputDisplayType == OutputDisplayTypes.OutputLabel)
            {
                this.DisplayToast(header, job.OutputLabel);
                return;
            }

            // Output files from every result are merged, so the count in the toast covers all of
            // them.
            List<string> files = jobResult.SelectMany(e => e.OutputFiles).ToList();

            this.DisplayToast(header, files);
        }

        public void FailedToaster(string recipeName, string message)
        {
            string header = "Recipe '" + recipeName + "' Failed";
            this.DisplayToast(header, message);
        }

        public void Clear()
        {
            ToastNotificationManagerCompat.History.Clear();
        }

        /// <summary>
        /// A null or empty text gives a header-only toast. Any exception from the toolkit is
        /// swallowed, so a failed toast never reaches the caller.
        /// </summary>
        private void DisplayToast(string header, string text = null)
        {
            try
            {
                // Clear as a safety valve against 'window not found' (error code 1410) being generated as toasts are destroyed
                ToastNotificationManagerCompat.History.Clear();

                ToastContentBuilder builder = new ToastContentBuilder()
                    .AddText(header);

                if (!string.IsNullOrEmpty(text))
                {
                    builder = builder.AddText(text);
                }

                builder.Show();
            }
            catch (Exception exception) { }
        }

        private void DisplayToast(string header, List<string> files)
        {
            try
            {
                // Clear as a safety valve against 'window not found' (error code 1410) being generated as toasts are destroyed
                ToastNotificationManagerCompat.History.Clear();

                ToastContentBuilder builder = new ToastContentBuilder()
                    .AddText(header);

                // Display the first path, then "+n Files" -- strings are too long otherwise
                for (int i = 0; i < Math.Min(1, files.Count); i++)
                {
                    builder = builder.AddText(files[i]);
                }

                // Example: with 3 files the toast shows the first path and "+2 Files". With one
                // file or none, remaining is 0 or -1 and no count line is added.
                int remaining = files.Count - 1;

                if (remaining > 0)
                {
                    builder = builder.AddText("+" + remaining + " Files");
                }

                if (files.Count > 0)
                {
                    // Background activation delivers the click to the OnActivated handler
                    // registered in the constructor, with the first file's path as the argument.
                    builder = builder.AddButton(new ToastButton()
                        .SetContent("Show in Folder")
                        .AddArgument("action", "ShowInFolder")
                        .AddArgument("path", files.First())
                        .SetBackgroundActivation());
                }

                builder.Show();
            }
            catch (Exception exception) { }
        }
    }
}
