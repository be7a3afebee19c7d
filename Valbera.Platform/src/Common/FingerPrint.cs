using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Valbera.Platform.Common
{
    /// <summary>
    /// The machine fingerprint: a SHA-256 over the id the operating system gives the machine and the
    /// machine's name, so every copy of Valbera on one machine gives the same value.
    /// </summary>
    public static class FingerPrint
    {
        public static string Of(string? machineId, string machineName)
        {
            // Without an id the machine name alone is hashed.
            var text = (machineId ?? "").Trim().ToLowerInvariant() + "|" + machineName;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The id systemd or D-Bus keeps for the machine, or null when neither file holds one.
        /// </summary>
        public static string? UnixMachineId()
        {
            return new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }
                .Where(File.Exists)
                .Select(path => File.ReadAllText(path).Trim())
                .FirstOrDefault(id => id.Length > 0);
        }
    }
}
