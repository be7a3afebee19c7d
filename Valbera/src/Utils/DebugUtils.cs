/*
 * Searches the machine-level PATH for a named executable and returns the first directory entry
 * whose combined path exists as a file, or null when no entry matches.
 */
using System.IO;

namespace Valbera.Utils
{
    public static class DebugUtils
    {
        public static string FindExecutableInPath(string exeName)
        {
            string[] values = System.Environment.GetEnvironmentVariable("PATH", System.EnvironmentVariableTarget.Machine).Split(System.IO.Path.PathSeparator);
            foreach (var path in values)
            {
                var fullPath = System.IO.Path.Combine(path, exeName);
                if (System.IO.File.Exists(fullPath))
                    return fullPath;
            }
            return null;
        }
    }
}
