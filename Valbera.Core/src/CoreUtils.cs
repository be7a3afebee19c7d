using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Valbera.Core.Properties;
using Valbera.Integration;
using Valbera.Integration.Utils;

namespace Valbera.Core;

public static class CoreUtils
{
    public const string DebugDataDirVariable = "VALBERA_DEBUG_DATA_DIR";

    /// <summary>
    /// The version the client says it is: the executing assembly's.
    /// </summary>
    public static Version GetApplicationVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version;
    }

    public static string GetClientName()
    {
        return $"{Resources.ApplicationName}.{GetPlatform()}";
    }

    public static string GetUserAgent()
    {
        return $"{GetClientName()} {GetApplicationVersion()}/{Environment.OSVersion.VersionString}/.Net {Environment.Version}/{GetPlatform()}";
    }

    public static string GetMachineName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch (Exception)
        {
            return "?";
        }
    }

    /// <summary>Whether the client is running a Debug build.</summary>
    public static bool IsDebugMode()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }

    public static string GetInstallationPath()
    {
        return AppContext.BaseDirectory;
    }

    public static string GetAutoAppDataPath()
    {
        var pathWithoutRoot = SplitPath(GetInstallationPath()).ToList();

        if (pathWithoutRoot.Count >= 2 && pathWithoutRoot[1].StartsWith("Program Files"))
        {
            return GetWindowsMachineAppDataPath();
        }

        return GetUserAppDataPath();
    }

    private static string[] SplitPath(string path, string rootpath = "")
    {
        var normalizedPath = Path.GetFullPath(Path.Combine(rootpath, path));
        string rootSegment;
        string[] otherSegments;
        if (normalizedPath[1] == ':')
        {
            rootSegment = normalizedPath.Substring(0, 2);
            otherSegments = normalizedPath.Substring(2).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        }
        else
        {
            rootSegment = @"\\";
            otherSegments = normalizedPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        }
        var folderSegments = new string[otherSegments.Length + 1];
        folderSegments[0] = rootSegment;
        otherSegments.CopyTo(folderSegments, 1);
        return folderSegments;
    }

    /// <summary>
    /// The folder the application keeps its own files in (aliases, recipes, trigger folders...).
    /// </summary>
    public static DirectoryInfo GetAppDataDirectory() => IntegrationUtils.GetAppDataDirectory();

    public static string GetUserAppDataPath()
    {
        return Path.Combine(IntegrationUtils.GetApplicationDataPath(), "Valbera");
    }

    private static string GetWindowsMachineAppDataPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valbera");
    }

    public static string ResolveInRoot(string path)
    {
        return Path.Combine(GetInstallationPath(), path);
    }

    public static string ResolveFileInAppData(string fileName)
    {
        var appDataFilePath = Path.Combine(GetUserAppDataPath(), fileName);
        if (File.Exists(appDataFilePath))
        {
            return appDataFilePath;
        }
        return Path.Combine(GetAutoAppDataPath(), fileName);
    }
    
    public static string ResolveFolderInAppData(params string[] segments)
    {
        var appDataFolder = Path.Combine(segments.Prepend(GetUserAppDataPath()).ToArray());
        if (Directory.Exists(appDataFolder))
        {
            return appDataFolder;
        }
        return Path.Combine(segments.Prepend(GetAutoAppDataPath()).ToArray());
    }

    public static string GetPlatform()
    {
        return PlatformFor(
            OperatingSystem.IsWindows(),
            OperatingSystem.IsMacOS(),
            RuntimeInformation.OSArchitecture,
            RuntimeInformation.ProcessArchitecture,
            OperatingSystem.IsLinux());
    }

    /// The named parts, in one place. <see cref="GetPlatform"/> reads them off the
    /// running process.
    internal static string PlatformFor(
        bool windows,
        bool macOs,
        Architecture osArchitecture,
        Architecture processArchitecture,
        bool linux = false)
    {
        if (windows)
        {
            return osArchitecture switch
            {
                Architecture.Arm64 or Architecture.X64 => "win-x64",
                Architecture.X86 => "win-x86",
                _ => "unknown"
            };
        }
        if (macOs)
        {
            return processArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
        }
        if (linux)
        {
            return processArchitecture switch
            {
                Architecture.X64 => "linux-x64",
                Architecture.Arm64 => "linux-arm64",
                _ => "unknown"
            };
        }
        return "unknown";
    }

    /// The CPU the machine has, and the silicon it has *underneath* (arm64 on a
    /// Mac running the x64 build under Rosetta). `RuntimeInformation.OSArchitecture`
    /// reports `x64` there, so macOS asks the kernel itself. Unknown if it can't say.
    /// Cached: the CPU doesn't change under us.
    public static string GetMachineArchitecture() => MachineArchitecture.Value;

    private static string ReadMachineArchitecture()
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                var native = 0;
                nint size = sizeof(int);
                return sysctlbyname("hw.optional.arm64", ref native, ref size, nint.Zero, nint.Zero) == 0
                    && native == 1 ? "arm64" : "x64";
            }
            return RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        }
        catch (Exception)
        {
            return "unknown";
        }
    }

    private static readonly Lazy<string> MachineArchitecture = new(ReadMachineArchitecture);

    [DllImport("libc", EntryPoint = "sysctlbyname")]
    private static extern int sysctlbyname(
        string name, ref int oldp, ref nint oldlenp, nint newp, nint newlen);

    /// The client key stamped into the build's AppImage filename, if the process
    /// is running as one ("Name.HQHV5.AppImage").
    public static string ClientKeyFromAppImageName(string appImagePath)
    {
        return string.IsNullOrWhiteSpace(appImagePath)
            ? null
            : AppImageClientKey.Match(Path.GetFileName(appImagePath)) is { Success: true } match
                ? match.Groups["key"].Value
                : null;
    }

    // Also accepts a copy suffix such as " (2)" before ".AppImage".
    private static readonly Regex AppImageClientKey = new(
        @"\.(?<key>[A-Za-z0-9]{5})(?:\s?\(\d+\))?\.AppImage$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static Lazy<string> ClientKey = new(() =>
    {
        string clientKey = null;
        var filePath = ResolveFileInAppData(".clientkey");
        if (File.Exists(filePath))
        {
            clientKey = File.ReadAllText(filePath).Trim();
        }

        if (string.IsNullOrWhiteSpace(clientKey) || clientKey == "(not set)")
        {
            // Seeded from the key stamped into the AppImage name, if there is one.
            var stamped = ClientKeyFromAppImageName(Environment.GetEnvironmentVariable("APPIMAGE"));
            if (stamped != null)
            {
                clientKey = stamped;
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, clientKey);
            }
        }

        if (string.IsNullOrWhiteSpace(clientKey) || clientKey == "(not set)")
        {
            var source = "";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                source = "WINDOWS";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                source = "MACOS";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                source = "LINUX";
            }

            clientKey = $"{CryptUtils.GenerateRandomKey(5)}-{source}";
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, clientKey);
        }

        return clientKey;
    });

    public static List<string> GetTriggerFolders()
    {
        var folderFile = Path.Combine(IntegrationUtils.GetAppDataDirectory().FullName, "folders.xml");
        if (!File.Exists(folderFile))
        {
            return new List<string>();
        }
        try
        {
            return XElement
                .Load(folderFile)
                .Elements("Folder")
                .Select(e => e.Attribute("Path")?.Value)
                .Where(Directory.Exists)
                .ToList();
        }
        catch (Exception)
        {
            // Ignored
        }

        return new List<string>();
    }

    /// The file the running process executes as. Null if the platform won't say.
    private static readonly Lazy<string> ProcessPath = new(
        () => System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName);
}
