/*
 * Extracts a ZipArchive into a directory and reports an immutable ZipProgress snapshot before each
 * entry. Every entry's resolved path must stay under the target directory. Entries are processed
 * in archive order, so anything written before a failing entry stays on disk.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Valbera.Utils;

/// <summary>
/// Processed counts from 1, so it equals Total when the last entry is reported.
/// </summary>
public class ZipProgress(int total, int processed, string currentItem)
{
    public int Total { get; } = total;

    public int Processed { get; } = processed;

    public string CurrentItem { get; } = currentItem;
}

public static class ZipUtils
{
    public static void ExtractToDirectory(this ZipArchive source, string destinationDirectoryName, IProgress<ZipProgress> progress, bool overwrite = true, bool setExecutionPermissions = false)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (destinationDirectoryName == null)
            throw new ArgumentNullException(nameof(destinationDirectoryName));

        var destinationDirectoryPath = Directory.CreateDirectory(destinationDirectoryName).FullName;
        // The trailing separator stops a target like "out" from also accepting paths under a
        // sibling such as "out2" in the prefix check below.
        if (!destinationDirectoryPath.EndsWith(Path.DirectorySeparatorChar))
            destinationDirectoryPath += Path.DirectorySeparatorChar;
        var processedEntries = 0;
        foreach (var entry in source.Entries)
        {
            processedEntries++;
            var fileDestinationPath = Path.GetFullPath(Path.Combine(destinationDirectoryPath, entry.FullName));
            if (!fileDestinationPath.StartsWith(destinationDirectoryPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("File is extracting to outside of the specified folder.");

            var zipProgress = new ZipProgress(source.Entries.Count, processedEntries, entry.FullName);
            // progress is called directly, so callers must pass a non-null reporter.
            progress.Report(zipProgress);

            // An entry name ending in a separator resolves to a path with an empty file name.
            if (Path.GetFileName(fileDestinationPath).Length == 0)
            {
                // implies folder
                // Ensure folder entries do not contain data
                if (entry.Length != 0) throw new IOException("Directory entry with data.");
                Directory.CreateDirectory(fileDestinationPath);
            }
            else
            {
                // implies file; ensure it's directory has been created
                Directory.CreateDirectory(Path.GetDirectoryName(fileDestinationPath));
                if (setExecutionPermissions)
                {
                    // Octal 774 is 508, and shifting it left by 16 places it in the high half of
                    // the external attributes, where Unix mode bits are kept. The OR keeps bits
                    // that are already set.
                    entry.ExternalAttributes |= (Convert.ToInt32("774", 8) << 16); // permission for -rwxrwxr--
                }

                entry.ExtractToFile(fileDestinationPath, overwrite: overwrite);
            }
        }
    }
}
