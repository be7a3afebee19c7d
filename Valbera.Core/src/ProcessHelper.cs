/*
 * Thin wrappers over Process.Start for running programs, cmd.exe commands and elevated commands.
 */
using System.Diagnostics;

namespace Valbera.Core
{
    public static class ProcessHelper
    {
        public static Process StartProcess(
            string fileName, 
            string args = "", 
            string verb = "", 
            bool useShellExecute = true, 
            bool createNoWindow = true,
            bool redirectStandartOutput = false)
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = fileName, 
                Arguments =  args,
                Verb = verb,
                UseShellExecute = useShellExecute,
                CreateNoWindow = createNoWindow,
                RedirectStandardOutput = redirectStandartOutput
            });
        }

        public static Process StartCmd(string cmd, string verb = "", bool useShellExecute = true, bool createNoWindow = true)
        {
            // The /c prefix is added unless the text already contains /c anywhere: dir becomes /c
            // dir, so cmd.exe runs the command and exits.
            return StartProcess("cmd.exe", cmd.Contains("/c") ? cmd : ("/c " + cmd), verb, useShellExecute, createNoWindow);
        }

        public static Process StartCmdAsAdmin(string cmd)
        {
            // The runas verb asks Windows for elevation and relies on the default useShellExecute
            // of true.
            return StartCmd(cmd, "runas");
        }
    }
}
