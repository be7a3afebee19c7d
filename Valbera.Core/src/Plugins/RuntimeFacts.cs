using System.Runtime.InteropServices;

namespace Valbera.Core.Plugins
{
    /// <summary>
    /// What this process is running on, in the forms a compatibility rule is stated in.
    /// </summary>
    /// <remarks>
    /// Whether Rosetta is installed is not known to the runtime, so it is supplied as a function and
    /// only asked when needed.
    /// </remarks>
    internal sealed record RuntimeFacts(
        OSPlatform Os,
        Architecture OsArchitecture,
        Architecture ProcessArchitecture,
        bool AppleSilicon,
        Func<bool> RosettaInstalled,
        bool WindowsRunsX64 = false)
    {
        /// <summary>
        /// Worked out once per process. Any OS that is neither Windows nor macOS is reported as
        /// Linux.
        /// </summary>
        public static RuntimeFacts Current { get; } = new(
            OperatingSystem.IsWindows()
                ? OSPlatform.Windows
                : OperatingSystem.IsMacOS()
                    ? OSPlatform.OSX
                    : OSPlatform.Linux,
            RuntimeInformation.OSArchitecture,
            RuntimeInformation.ProcessArchitecture,
            OperatingSystem.IsMacOS() && CoreUtils.GetMachineArchitecture() == "arm64",
            Rosetta.IsInstalled,

            // Windows on Arm64 runs x64 code under emulation only from Windows 11 (build 22000) on.
            OperatingSystem.IsWindows() && RuntimeInformation.OSArchitecture == Architecture.Arm64 && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000));
    }
}
