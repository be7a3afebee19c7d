using System;
using System.Linq;
using Valbera.Core;

namespace Valbera.Viewer;

using System.IO;

/// <summary>
/// The local folder Show output is written to.
/// </summary>
public static class ShowFolder
{
    /// <summary>Core's category tag on a Show skill's job entries.</summary>
    public const string Category = "Show";

    /// <summary>
    /// The path is worked out again on each read; nothing here creates the folder.
    /// </summary>
    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valbera", "show");

    /// <summary>Whether the solution has jobs and every one of them is a Show job.</summary>
    public static bool IsShowRun(Solution? solution)
    {
        var jobs = solution?.Jobs;
        // A null or empty job list is never a Show run, and a job with no manifest makes the whole
        // run not one.
        return jobs is { Length: > 0 } && jobs.All(e =>
            string.Equals(e.Manifest?.Category, Category, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Empties the folder; entries that cannot be deleted are skipped.</summary>
    public static void Clear()
    {
        try
        {
            if (!Directory.Exists(Path)) return;
            foreach (var entry in new DirectoryInfo(Path).EnumerateFileSystemInfos())
            {
                try
                {
                    // Subfolders are deleted recursively; a locked entry is skipped so the rest
                    // are still removed.
                    if (entry is DirectoryInfo dir) dir.Delete(true);
                    else entry.Delete();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex)
        {
            // An error while listing the folder is logged and not thrown, so callers never see it
            // fail.
            Splat.LogHost.Default.Warn(ex, "Could not empty the show folder", nameof(Clear));
        }
    }
}
