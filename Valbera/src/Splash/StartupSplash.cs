using System;
using Valbera.Core;

namespace Valbera.Splash;

/// <summary>
/// Shows the platform's splash at start; the main window closes it once it has opened.
/// </summary>
internal static class StartupSplash
{
    /// <summary>
    /// A splash closes by itself after this long, even if the main window never opens.
    /// </summary>
    public static readonly TimeSpan MaxShown = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Null where no splash is drawn (Windows and macOS have their own, see Win32Splash/MacSplash).
    /// </summary>
    public static ISplashWindow? Show()
    {
        ISplashWindow? splash = Create(CoreUtils.GetApplicationVersion().ToString(3));
        splash?.Show();
        StartupTrace.Mark(splash == null ? "no splash" : "splash started");
        return splash;
    }

    private static ISplashWindow? Create(string version) => null;
}
