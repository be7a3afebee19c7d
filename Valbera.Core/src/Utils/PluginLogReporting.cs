using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LogLevel = Valbera.Integration.LogLevel;

namespace Valbera.Core.Utils
{
    /// <summary>
    /// Passes the warnings and errors plugins write to the log on as crash-report breadcrumbs, with
    /// local folders scrubbed out. Nothing below a warning is reported: the verbose logs of a whole
    /// run are a haystack.
    /// </summary>
    public static class PluginLogReporting
    {
        /// <summary>
        /// The breadcrumb category plugin log lines are recorded under.
        /// </summary>
        public const string BreadcrumbCategory = "plugin.log";

        /// <summary>
        /// Longer messages are cut to this many characters and end with an ellipsis.
        /// </summary>
        internal const int MaxMessageLength = 500;

        public static void Record(LogMessage logMessage)
        {
            // Only warnings and errors map to a level; everything else has none and is dropped.
            var level = logMessage.LogLevel switch
            {
                LogLevel.Warning => global::Sentry.BreadcrumbLevel.Warning,
                LogLevel.Error => global::Sentry.BreadcrumbLevel.Error,
                _ => (global::Sentry.BreadcrumbLevel?)null
            };

            if (level is null)
            {
                return;
            }

            try
            {
                global::Sentry.SentrySdk.AddBreadcrumb(
                    message: Scrub(logMessage.Message),
                    category: BreadcrumbCategory,
                    type: null,
                    data: new Dictionary<string, string>
                    {
                        ["caller"] = $"{SafeFileName(logMessage.CallerFilePath)}:{logMessage.CallerLineNumber}"
                    },
                    level: level.Value
                );
            }
            catch (Exception)
            {
                // Diagnostics never fail the work the plugin is doing.
            }
        }

        /// <summary>
        /// A plugin quotes the paths it works on, and this log leaves the machine in a crash report,
        /// so this machine's temp folder and the user's profile are replaced with tokens.
        /// </summary>
        public static string Scrub(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return message;
            }

            // Temp is replaced before the profile, since on many systems temp lies inside the
            // profile and would otherwise read "<user>\AppData\..." instead of "<temp>".
            var scrubbed = ReplaceFolder(message, SafeTempPath(), "<temp>");
            scrubbed = ReplaceFolder(scrubbed, SafeUserProfile(), "<user>");
            // Catches other users' folders and profiles the two exact lookups miss.
            scrubbed = UserFolder.Replace(scrubbed, m => m.Groups["root"].Value + "<user>");
            // Line breaks become spaces so a breadcrumb stays one line.
            scrubbed = scrubbed.Replace("\r", " ").Replace("\n", " ").Trim();

            return scrubbed.Length <= MaxMessageLength
                ? scrubbed
                : scrubbed[..MaxMessageLength] + "…";
        }

        private static string ReplaceFolder(string text, string folder, string token)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return text;
            }

            folder = folder.TrimEnd('\\', '/');

            // A folder that can't be told apart from relative text is not worth replacing.
            if (folder.Length < 3)
            {
                return text;
            }

            // Each folder is tried with both separator styles, since a plugin may write either
            // one.
            foreach (var variant in new[]
            {
                folder,
                folder.Replace('\\', '/'),
                folder.Replace('/', '\\')
            })
            {
                // Matching ignores case; the "$" doubling keeps the token literal in the
                // replacement.
                text = Regex.Replace(text, Regex.Escape(variant), token.Replace("$", "$$"), RegexOptions.IgnoreCase);
            }

            return text;
        }

        private static string SafeTempPath()
        {
            try
            {
                return System.IO.Path.GetTempPath();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string SafeUserProfile()
        {
            try
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string SafeFileName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            // Only the file name of the caller's source path is sent, never the full local folder.
            var i = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            return i >= 0 ? path[(i + 1)..] : path;
        }

        /// <summary>
        /// The root part is matched, not just the folder name, so the token reads as it belongs —
        /// <c>C:\Users\&lt;user&gt;</c> or <c>/home/&lt;user&gt;</c>.
        /// </summary>
        private static readonly Regex UserFolder = new Regex(
            @"(?<root>\b[A-Za-z]:[\\/](?:Users|Documents and Settings)[\\/]|(?<![\w.])/(?:Users|home)/)[^\\/:*?""<>|\r\n]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
