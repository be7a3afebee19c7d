using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace JalreTix
{
    public static class Utils
    {
        public static void OpenFolderWithFileSelected(string path)
        {
            if (File.Exists(path))
            {
                // Explorer reads "/select," as "open the containing folder with this file
                // selected".
                string argument = "/select, \"" + path + "\"";
                Process.Start("explorer.exe", argument);
            }
        }

        public static string Capitalize(string input)
        {
            if (input == null) return null;

            // Capitalize the first letter of each word in the title.
            char[] chars = input.ToCharArray();
            for (int i = 0, l = chars.Length; i < l; i++)
            {
                // Upper case after a space, '/' or '-', lower case everywhere else; "my-pdf TOOL"
                // becomes "My-Pdf Tool".
                chars[i] = i == 0 || chars[i - 1] == ' ' || chars[i - 1] == '/' || chars[i - 1] == '-'
                    ? char.ToUpper(chars[i]) : char.ToLower(chars[i]);
            }
            return new string(chars);
        }

        public static string GetCliDirectory()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;

            // Handle running through VisualStudio
            if (dir.Contains("Debug", StringComparison.InvariantCultureIgnoreCase))
            {
                dir = DebugOutputDirectory(dir, "Valbera.CLI");
            }

            return dir;
        }

        /// <summary>
        /// When running from a Debug build, the Debug output directory of a sibling project.
        /// </summary>
        public static string DebugOutputDirectory(string agentBaseDirectory, string project)
        {
            // Everything before JalreTix, where the sibling projects live
            var projectsDirectory = agentBaseDirectory
                .Substring(0, agentBaseDirectory.IndexOf("JalreTix"));

            // The target folder follows the running runtime, e.g. net10.0.
            var debugDir = new[] { projectsDirectory, project, "bin", "Debug", $"net{Environment.Version.Major}.0" };
            return Path.Combine(debugDir);
        }

        public static string GetClientDirectory()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;

            // Handle running through VisualStudio
            if (dir.Contains("Debug", StringComparison.InvariantCultureIgnoreCase))
            {
                dir = DebugOutputDirectory(dir, "Valbera");
            }

            return dir;
        }

        public static string GetRecipeName(string recipePath)
        {
            try
            {
                // Any bad or missing recipe gives null, never an exception.
                var xRecipe = XDocument.Load(recipePath);
                var name = xRecipe.Root?.Element("Name")?.Value;

                return Capitalize(name);
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Simply opens Valbera, basically in a normal state (i.e., only one instance can be run).
        /// </summary>
        public static void StartClient()
        {
            var path = Path.Combine(GetClientDirectory(), "valbera.exe");
            Process.Start(path);
        }

        /// <summary>
        /// Starts Valbera with specified input files and recipe, to run, and allows multiple instances.
        /// </summary>
        /// <param name="paths"></param>
        /// <param name="recipePath"></param>
        public static void StartClient(List<string> paths, string recipePath)
        {
            var dir = GetClientDirectory();
            // Each path is wrapped in quotes so spaces survive; a path that itself contains a
            // quote is not escaped.
            var arguments = "-run -allow-multiple-instance -recipe=\"" + recipePath + "\" ";
            if (paths != null)
            {
                arguments += string.Join(" ", paths.Select(e => "\"" + e + "\"").ToArray());
            }

            Process.Start(Path.Combine(dir, "valbera.exe"), arguments);
        }


        public static void LogError(string message)
        {
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // Writes under an existing event source so that no registration is needed; any
                    // failure is ignored and the console line below still runs.
                    EventLog.WriteEntry(".NET Runtime", "JalreTix: " + message, EventLogEntryType.Error, 1000);
                }
                catch (Exception) { }
            }

            Console.WriteLine($"Error: '{message}'");
        }
    }
}
