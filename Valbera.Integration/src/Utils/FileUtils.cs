using Valbera.Integration.Meta;

namespace Valbera.Integration.Utils;

public static class FileUtils
{
    /// <summary>
    /// Lower-case extension without the dot. A known compound extension wins over the last part:
    /// "backup.tar.gz" gives "tar.gz", "photo.JPG" gives "jpg", and a name without one gives "".
    /// </summary>
    public static string GetExtension(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        var compound = FileTypes.List.Value.Values
            .Select(e => e.Extension)
            .Where(e => e.Contains('.') && name.EndsWith("." + e))
            .MaxBy(e => e.Length);

        return compound ?? Path.GetExtension(name).TrimStart('.');
    }

    public static string GetExtension(FileInfo file) => GetExtension(file.FullName);

    /// <summary>
    /// The file name without its (possibly compound) extension: "backup.tar.gz" gives "backup".
    /// </summary>
    public static string GetFileNameWithoutExtension(string path)
    {
        var name = Path.GetFileName(path);
        var extension = GetExtension(path);
        return extension.Length == 0 ? name : name.Substring(0, name.Length - extension.Length - 1);
    }

    /// <summary>
    /// Writes and deletes a probe file. Throws what the write throws (no permission, disc full),
    /// so callers can tell why a folder can't be written to.
    /// </summary>
    public static bool IsDirectoryWritable(string path, bool createIfMissing = false)
    {
        if (createIfMissing)
        {
            Directory.CreateDirectory(path);
        }

        var probe = Path.Combine(path, Path.GetRandomFileName());
        using (File.Create(probe, 1, FileOptions.DeleteOnClose))
        {
        }

        return true;
    }

    /// <summary>
    /// The path itself if nothing is there yet, else the first free "name (n).ext" beside it.
    /// </summary>
    public static string GetNonConflictingFilePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }

        var directory = Path.GetDirectoryName(path) ?? "";
        var name = GetFileNameWithoutExtension(path);
        var extension = GetExtension(path);
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(directory, $"{name} ({i})" + (extension.Length > 0 ? "." + extension : ""));
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Replaces characters that are not allowed in file names in each part of the path with "_",
    /// keeping the separators and a drive or root.
    /// </summary>
    public static string SanitizePath(string path)
    {
        var root = Path.GetPathRoot(path) ?? "";
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '|', '?', '*' }).ToHashSet();
        var parts = path.Substring(root.Length)
            .Split(new[] { '/', '\\' })
            .Select(part => new string(part.Select(c => invalid.Contains(c) ? '_' : c).ToArray()));

        return root + string.Join(Path.DirectorySeparatorChar, parts);
    }

    public static async Task WriteBytesAsync(string path, byte[] content)
    {
        await File.WriteAllBytesAsync(path, content);
    }

    /// <summary>
    /// True when the file starts with a zip local file header ("PK\x03\x04").
    /// </summary>
    public static bool IsZip(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[4];
        return stream.Read(header, 0, 4) == 4 && header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04;
    }
}
