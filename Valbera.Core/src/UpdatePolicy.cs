namespace Valbera.Core;

using System;
using System.Runtime.Versioning;
using Microsoft.Win32;

/// <summary>
/// Whether Valbera's own update download is switched off. A managed device
/// sets this through policy, and that always wins over the in-app switch.
/// </summary>
/// <remarks>
/// Precedence, highest first:
/// <list type="number">
///   <item>HKLM policy   - set for the whole machine.</item>
///   <item>HKCU policy   - set for one account.</item>
///   <item>HKCU          - the application's own per-user key.</item>
///   <item>env variable  - for scripts that have no registry access.</item>
/// </list>
/// On platforms other than Windows only the environment variable is read.
/// </remarks>
public static class UpdatePolicy {
    /// <summary>Registry value. Set to 1 to disable Valbera's update download.</summary>
    public const string ValueName = "DisableAutoUpdate";

    /// <summary>Environment variable for IT scripts that have no registry access.</summary>
    public const string EnvironmentVariable = "VALBERA_DISABLE_AUTO_UPDATE";

    /// <summary>Shown to the user when updates are managed by the device.</summary>
    public const string ManagedMessage = "Updates for Valbera are managed by your organisation.";

    internal const string PolicyKey = @"SOFTWARE\Policies\Valbera";
    internal const string UserKey = @"SOFTWARE\Valbera";

    /// <summary>
    /// Lazy reads every source once per process, and only the first caller does the work, so later
    /// registry or environment changes are seen only after a restart.
    /// </summary>
    static readonly Lazy<string?> _source = new(
        () => Read(ReadRegistry, Environment.GetEnvironmentVariable));

    /// <summary>True when the device sets this, so the user cannot.</summary>
    public static bool IsManaged => Source is not null;

    /// <summary>
    /// Which source switched the downloads off - "hklm", "hkcu-policy", "hkcu"
    /// or "env" - or <c>null</c> when nothing is managing the update.
    /// </summary>
    public static string? Source => _source.Value;

    /// <summary>
    /// "managed" when a device has switched updates off, otherwise "auto".
    /// </summary>
    public static string TelemetryValue => IsManaged ? "managed" : "auto";

    /// <summary>The source that switched updates off, or <c>null</c> when unmanaged.</summary>
    internal static string? Read(Func<RegistryHive, string, bool> readRegistry, Func<string, string?> getEnvironment) {
        // The order of these checks is the precedence, so Source names only the highest source
        // that is on.
        if (readRegistry(RegistryHive.LocalMachine, PolicyKey)) {
            return "hklm";
        }
        if (readRegistry(RegistryHive.CurrentUser, PolicyKey)) {
            return "hkcu-policy";
        }
        if (readRegistry(RegistryHive.CurrentUser, UserKey)) {
            return "hkcu";
        }
        // The environment is asked only when no registry value is on; off Windows the registry
        // reads are always false, so it decides alone.
        return IsOn(getEnvironment(EnvironmentVariable)) ? "env" : null;
    }

    /// <summary>True or a non-zero integer, case-insensitively, with surrounding space ignored.</summary>
    internal static bool IsOn(string? value) {
        value = value?.Trim();
        if (string.IsNullOrEmpty(value)) {
            return false;
        }
        // "FALSE" parses as false here; " 2 " counts as on, while "0", "yes" and a number beyond
        // long's range count as off.
        return bool.TryParse(value, out bool parsed)
            ? parsed
            // Otherwise a number; anything unparsable counts as off.
            : long.TryParse(value, out long number) && number != 0;
    }

    /// <summary>
    /// Reads a hive from the 64-bit registry view, then the 32-bit one.
    /// </summary>
    static bool ReadRegistry(RegistryHive hive, string key) {
        if (!OperatingSystem.IsWindows()) {
            return false;
        }
        // The 32-bit view is read only when the 64-bit view is not on.
        return
            ReadView(hive, RegistryView.Registry64, key) ||
            ReadView(hive, RegistryView.Registry32, key);
    }

    [SupportedOSPlatform("windows")]
    static bool ReadView(RegistryHive hive, RegistryView view, string key) {
        try {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? opened = root.OpenSubKey(key);
            // A DWORD 1 reads back as "1"; a missing key or value gives null, which counts as off.
            return IsOn(opened?.GetValue(ValueName)?.ToString());
        } catch (Exception) {
            // An unreadable hive is not evidence of a policy, so never throw here.
            return false;
        }
    }
}
