/*
 * Stores the main window's left, top, width and height as four space-separated integers in one
 * text file under the user's app-data folder. Save writes them and TryRead parses them back. Both
 * catch every exception, so a missing folder, an unreadable file or malformed text only means
 * there is no saved position.
 */
using System;
using System.Globalization;
using System.IO;
using Valbera.Core;

namespace Valbera.Splash;

/// <summary>
/// The main window's last rectangle, kept in a small file the splash reads before anything else
/// has started, so it opens where the window will.
/// </summary>
internal static class SplashPosition
{
    /// <summary>
    /// Null when the app-data path cannot be resolved; TryRead and Save then do nothing.
    /// </summary>
    public static string? FilePath
    {
        get
        {
            try
            {
                return Path.Combine(CoreUtils.GetUserAppDataPath(), "splash-position.txt");
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static bool TryRead(out int left, out int top, out int width, out int height)
    {
        // The outs must be set before any return. On a false return, values parsed before the
        // failing part may remain, so callers should ignore them.
        left = top = width = height = 0;
        try
        {
            var path = FilePath;
            if (path == null || !File.Exists(path))
                return false;
            // "100 200 800 600" gives left 100, top 200, width 800 and height 600. Two spaces in a
            // row make an empty part and a count of five, which fails.
            var parts = File.ReadAllText(path).Split(' ');
            return parts.Length == 4
                   && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out left)
                   && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out top)
                   && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
                   && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out height);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void Save(int left, int top, int width, int height)
    {
        try
        {
            var path = FilePath;
            if (path == null)
                return;
            // Creates the folder if it is not there yet, because WriteAllText would throw without
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The invariant culture keeps the digits and minus signs in a form TryRead parses in
            // every locale.
            File.WriteAllText(path, string.Create(CultureInfo.InvariantCulture, $"{left} {top} {width} {height}"));
        }
        catch (Exception)
        {
            // The splash falls back to the cursor's monitor.
        }
    }
}
