using Valbera.Integration;

namespace Valbera.ViewModels.Input;

public static class InputViewModelExtensions
{
    /// <summary>
    /// Returns the extensions of the inputs (i.e. indexes) as unique items.
    /// </summary>
    public static string[] Extensions(this IEnumerable<IInputViewModel> inputs)
    {
        return inputs.Select(e => e.Extension)
            .Distinct()
            .OrderBy(f => f)
            .ToArray();
    }

    /// <summary>
    /// Returns the file type IDs of the inputs (i.e. indexes) as unique items.
    /// </summary>
    public static string[] FileTypeIds(this IEnumerable<IInputViewModel> inputs)
    {
        // Falls back to the extension when no type id was detected, so every input still
        // contributes a key.
        return inputs.Select(e => string.IsNullOrEmpty(e.FileTypeId) ? e.Extension : e.FileTypeId)
            .Distinct()
            .OrderBy(f => f)
            .ToArray();
    }

    public static string FileTypeIdsJoined(this IEnumerable<IInputViewModel> inputs)
    {
        // Joins with ";", e.g. ["jpg","png"] becomes "jpg;png".
        return string.Join(";", inputs.FileTypeIds());
    }

    /// <summary>
    /// Converts the input view models to file inputs.
    /// </summary>
    public static FileInput[] ToFileInputs(this IEnumerable<IInputViewModel> inputs)
    {
        return inputs.Select(e => e.ToFileInput()).ToArray();
    }

    /// <summary>
    /// Finds what directory is shared between all the individual input.
    /// </summary>
    /// <param name="inputs">The inputs to look for shared directory on</param>
    /// <returns>A path with trailing path separator when un-ambiguous, otherwise <c>null</c></returns>
    public static string? SharedRoot(this IEnumerable<IInputViewModel> inputs)
    {
        // An empty sequence, or any input without a resolvable root, gives null rather than a
        // partial result.
        if ((inputs as IInputViewModel[] ?? inputs.ToArray()) is not { Length: > 0 } array) return null;
        var root = array.First().Root();
        if (root is null) return null;
        var lastMatchIndex = root.Length;
        foreach (var input in array.Skip(1))
        {
            var parts = input.Root();
            if (parts is null) return null;
            // The shared prefix only shrinks. For example, /a/b/c and /a/b/d leave the first three
            // segments ["", "a", "b"], which becomes "/a/b/".
            lastMatchIndex = Math.Min(lastMatchIndex, parts.Length);
            for (var i = 0; i < lastMatchIndex; i++)
            {
                if (root[i] != parts[i])
                {
                    lastMatchIndex = i;
                    break;
                }
            }
        }

        string EnsureTrailingSlash(string path)
        {
            if (path.EndsWith(Path.DirectorySeparatorChar)) return path;
            if (path.EndsWith(Path.AltDirectorySeparatorChar)) return path;
            return path + Path.DirectorySeparatorChar;
        }

        return EnsureTrailingSlash(
            string.Join(Path.DirectorySeparatorChar, root[..lastMatchIndex]));
    }

    /// <summary>
    /// Base directory of the absolute directory of this file, up to the relative directory (if any).
    /// </summary>
    /// <param name="input">Input to get the root of.</param>
    /// <returns>An array of the root path if we can locate the relative directory from the absolute directory, <c>null</c> otherwise.</returns>
    public static string[]? Root(this IInputViewModel input)
    {
        // Relative directories are rejected because there would be no fixed starting point to
        // compare against.
        if (!Path.IsPathFullyQualified(input.AbsoluteDirectory)) return null;
        var parts = input.AbsoluteDirectory
            .TrimEnd([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        if (string.IsNullOrEmpty(input.RelativeDirectory)) return parts;
        var index = parts.Length;
        var relative = input.RelativeDirectory
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        // Peels the relative segments off the end of the absolute directory, matching from the
        // last one. Any mismatch means the relative part doesn't sit under this directory.
        for (var i = relative.Length - 1; i >= 0; i--)
        {
            if (parts[index - 1] == relative[i])
            {
                index -= 1;
                continue;
            }

            return null;
        }

        // Null when the relative part uses up the whole path, which would leave no root.
        if (index == 0) return null;
        return parts[..index];
    }
}
