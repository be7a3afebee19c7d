using System.Diagnostics;

namespace Valbera.Core.Plugins
{
    /// <summary>
    /// Whether Apple's Intel-to-Apple-silicon translator is installed on this Mac. The runtime only
    /// reports what it is hosting, so this is probed instead. Once found, the answer is kept for the
    /// rest of the run; until then every call probes again.
    /// </summary>
    internal static class Rosetta
    {
        /// <summary>
        /// Volatile so a true written by one thread is seen by others. Concurrent first calls may
        /// each probe; that is harmless because the results agree.
        /// </summary>
        private static volatile bool _installed;

        public static bool IsInstalled()
        {
            // Once true it stays true.
            if (_installed)
                return true;

            // A false is stored too, but is not cached in effect, since the check above only
            // short-circuits on true.
            return _installed = Probe();
        }

        private static bool Probe()
        {
            // Rosetta exists only on macOS, so any other OS answers false without touching the
            // file system.
            if (!OperatingSystem.IsMacOS())
                return false;

            // The runtime bundle being present settles it.
            if (File.Exists("/Library/Apple/usr/libexec/oah/libRosettaRuntime"))
                return true;

            // Otherwise try running something as x86_64. Bounded: a blocked probe would otherwise
            // keep every skill that needs it waiting forever.
            try
            {
                // Output is redirected so the probe writes nothing to this process's console.
                using var probe = Process.Start(new ProcessStartInfo("/usr/bin/arch", "-x86_64 /usr/bin/true")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                });

                if (probe == null)
                    return false;

                // Waits ten seconds at most. A probe that overruns counts as not installed, and
                // Kill failures are ignored because the answer is already decided.
                if (!probe.WaitForExit(10_000))
                {
                    try
                    {
                        probe.Kill();
                    }
                    catch (Exception)
                    {
                    }
                    return false;
                }

                return probe.ExitCode == 0;
            }
            catch (Exception)
            {
                // Any failure to start, such as arch being absent, is read as not installed.
                return false;
            }
        }
    }
}
