using System;

namespace Valbera.Utils;

/// <summary>
/// Stand-in for the Windows shell's shortcut (.lnk) resolution, which is not rebuilt here: paths are
/// left as they are, so a shortcut is added as the file it is.
/// </summary>
public static class WindowsShortcuts
{
    public static void Resolve(string[] paths)
    {
    }
}
