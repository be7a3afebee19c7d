namespace Valbera.Core;

/// <summary>
/// Platform flags of skills: the machine's own, whether a skill runs on it, and what several skills
/// share.
/// </summary>
public static class PlatformHelper
{
    /// <summary>
    /// This machine's platform; Any when it is none the flags name.
    /// </summary>
    public static Platform Current { get; } = CoreUtils.GetPlatform() switch
    {
        "win-x86" => Platform.WinX86,
        "win-x64" => Platform.WinX64,
        "osx-x64" => Platform.OsxX64,
        "osx-arm64" => Platform.OsxArm64,
        "linux-x64" => Platform.LinuxX64,
        "linux-arm64" => Platform.LinuxArm64,
        _ => Platform.Any
    };

    /// <summary>
    /// Any runs everywhere; otherwise the skill's flags must hold the machine's platform.
    /// </summary>
    public static bool Supports(Platform skillPlatform, Platform current)
    {
        return skillPlatform == Platform.Any || current == Platform.Any || skillPlatform.HasFlag(current);
    }

    /// <summary>
    /// The platforms every one of the skills runs on: Any takes nothing away, and skills with no
    /// platform in common give None.
    /// </summary>
    public static Platform Intersection(IEnumerable<Platform> platforms)
    {
        var result = Platform.Any;
        foreach (var platform in platforms.Where(e => e != Platform.Any))
        {
            result = result == Platform.Any ? platform : result & platform;
            if (result == Platform.Any)
                return Platform.None;
        }

        return result;
    }
}
