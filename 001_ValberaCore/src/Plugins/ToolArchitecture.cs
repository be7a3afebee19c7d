using Valbera.Integration.Plugins.Dependencies;
using System.Runtime.InteropServices;

namespace Valbera.Core.Plugins
{
    /// <summary>
    /// How a tool's architecture is named, and which CPU a Mach-O image was built for.
    /// </summary>
    internal static class ToolArchitecture
    {
        /// <summary>
        /// The host's name for a resource's architecture: "win-x64", "osx-arm64", "linux-arm", and the like, or null
        /// where the descriptor carries no architecture.
        /// </summary>
        public static string? RidOf(PluginDependencyResource? resource)
        {
            // Without an architecture there is no name at all, even when an OS is set.
            if (resource is not { Architecture: { } architecture })
                return null;

            // A missing OS gives "any", so an Arm64 resource with no OS becomes "any-arm64".
            var platform = resource.OsPlatform is { } p
                ? p == OSPlatform.Windows ? "win"
                : p == OSPlatform.OSX ? "osx"
                : p == OSPlatform.Linux ? "linux"
                : p.ToString().ToLowerInvariant()
                : "any";

            // Listed names match the runtime-identifier style; unlisted values fall back to their
            // lowercased enum name.
            var cpu = architecture switch
            {
                Architecture.X64 => "x64",
                Architecture.X86 => "x86",
                Architecture.Arm64 => "arm64",
                Architecture.Arm => "arm",
                Architecture other => other.ToString().ToLowerInvariant(),
            };

            return $"{platform}-{cpu}";
        }

        /// <summary>
        /// The CPU a Mach-O image was compiled for, or null when the CPU type is not one known here.
        /// </summary>
        private static Architecture? MachOCpu(int cpuType) => cpuType switch
        {
            0x01000007 => Architecture.X64,
            0x0100000C => Architecture.Arm64,
            0x00000007 => Architecture.X86,
            _ => null,
        };

        /// <summary>`uint32`s are big-endian on disk whatever the machine's own order is.</summary>
        private static uint BigEndian(uint value) => BitConverter.IsLittleEndian
            ? (value >> 24) | ((value >> 8) & 0xFF00) | ((value << 8) & 0xFF0000) | (value << 24)
            : value;
    }
}
