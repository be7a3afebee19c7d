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
        /// <summary>
        /// The architectures a binary holds code for, read from its header: PE, ELF, a thin
        /// Mach-O or each slice of a universal one. Null when the file is not one of those (or is a
        /// folder, or can't be read).
        /// </summary>
        public static IReadOnlyCollection<Architecture>? Read(string? path)
        {
            if (path == null || !File.Exists(path))
                return null;

            try
            {
                using var reader = new BinaryReader(File.OpenRead(path));
                if (reader.BaseStream.Length < 64)
                    return null;

                var magic = reader.ReadUInt32();
                if ((magic & 0xFFFF) == 0x5A4D) // "MZ"
                {
                    reader.BaseStream.Position = 0x3C;
                    reader.BaseStream.Position = reader.ReadInt32() + 4;
                    Architecture? pe = reader.ReadUInt16() switch
                    {
                        0x8664 => Architecture.X64,
                        0xAA64 => Architecture.Arm64,
                        0x014C => Architecture.X86,
                        0x01C4 => Architecture.Arm,
                        _ => null,
                    };
                    return pe is { } peArchitecture ? [peArchitecture] : null;
                }

                if (magic == 0x464C457F) // "\x7FELF"
                {
                    reader.BaseStream.Position = 18;
                    Architecture? elf = reader.ReadUInt16() switch
                    {
                        0x3E => Architecture.X64,
                        0xB7 => Architecture.Arm64,
                        0x03 => Architecture.X86,
                        0x28 => Architecture.Arm,
                        _ => null,
                    };
                    return elf is { } elfArchitecture ? [elfArchitecture] : null;
                }

                if (magic is 0xFEEDFACF or 0xFEEDFACE)
                    return MachOCpu(reader.ReadInt32()) is { } thin ? [thin] : null;

                if (BigEndian(magic) == 0xCAFEBABE)
                {
                    var count = BigEndian(reader.ReadUInt32());
                    var slices = new List<Architecture>();
                    for (var i = 0; i < count && i < 16; i++)
                    {
                        reader.BaseStream.Position = 8 + i * 20;
                        if (MachOCpu((int)BigEndian(reader.ReadUInt32())) is { } slice)
                            slices.Add(slice);
                    }
                    return slices;
                }

                return null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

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
