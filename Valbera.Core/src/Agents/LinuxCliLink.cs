using System;
using System.IO;
using System.Linq;

namespace Valbera.Core.Agents;

/// <summary>
/// Manages the <c>valberacli</c> link into <c>~/.local/bin</c> for AppImage installs.
/// </summary>
public static class LinuxCliLink
{
    /// <summary>The command name the link is created as.</summary>
    public const string CommandName = "valberacli";

    /// <summary>The folder the link lives in, given the user's home folder.</summary>
    public static string BinFolder(string home)
        => Path.Combine(home, ".local", "bin");

    /// <summary>The path of the link itself, given the user's home folder.</summary>
    public static string LinkPath(string home)
        => Path.Combine(BinFolder(home), CommandName);

    /// <summary>What, if anything, needs to be done about the link.</summary>
    public static LinuxCliLinkState Check(string appImage, string home)
    {
        // A missing or empty AppImage path means the app is not running from an image, so nothing
        // is linked.
        if (string.IsNullOrEmpty(appImage) || !File.Exists(appImage))
            return LinuxCliLinkState.NotAppImage;

        var linkPath = LinkPath(home);
        var info = new FileInfo(linkPath);
        // FileInfo.Exists follows the link, so a dangling link reads as missing there; LinkTarget
        // still catches it, so only a path holding nothing at all counts as Missing.
        if (!info.Exists && info.LinkTarget == null)
            return LinuxCliLinkState.Missing;

        var target = info.LinkTarget;
        if (target == null)
            return LinuxCliLinkState.Foreign;

        // A relative link target resolves against the link's own folder, so
        // "../apps/Valbera.AppImage" becomes ~/.local/apps/Valbera.AppImage before comparing.
        var resolved = Path.GetFullPath(target, BinFolder(home));
        // Ordinal, since Linux paths are case-sensitive; a differently cased path counts as
        // another file.
        if (string.Equals(resolved, Path.GetFullPath(appImage), StringComparison.Ordinal))
            return LinuxCliLinkState.Current;

        // Only a link to some Valbera AppImage may be replaced; a link to anything else stays
        // Foreign and is never touched.
        return IsValberaAppImage(resolved)
            ? LinuxCliLinkState.Stale
            : LinuxCliLinkState.Foreign;
    }

    /// <summary>True for the file name of a Valbera AppImage, rather than any program of that name.</summary>
    public static bool IsValberaAppImage(string path)
    {
        var name = Path.GetFileName(path);
        return name.StartsWith("Valbera", StringComparison.OrdinalIgnoreCase)
            && name.EndsWith(".AppImage", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Creates the link, replacing a stale one, and leaving anything else alone.</summary>
    /// <exception cref="IOException">Thrown when the link cannot be created.</exception>
    public static void Create(string appImage, string home)
    {
        var state = Check(appImage, home);
        if (state is LinuxCliLinkState.NotAppImage or LinuxCliLinkState.Current or LinuxCliLinkState.Foreign)
            return;

        Directory.CreateDirectory(BinFolder(home));

        var linkPath = LinkPath(home);
        // CreateSymbolicLink throws when the path exists, so the stale link must go first.
        if (state == LinuxCliLinkState.Stale)
            File.Delete(linkPath);

        File.CreateSymbolicLink(linkPath, Path.GetFullPath(appImage));
    }

    /// <summary>
    /// True when <paramref name="path"/> is a PATH value that includes the link's folder.
    /// </summary>
    /// <param name="path">The value of a <c>PATH</c> environment variable.</param>
    /// <param name="home">The user's home folder, for finding <c>~/.local/bin</c>.</param>
    public static bool OnPath(string? path, string home)
        => (path ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(p =>
            {
                var equal = string.Equals(p.TrimEnd('/'), BinFolder(home).TrimEnd('/'), StringComparison.Ordinal);
                // Shell profiles often write these forms literally, unexpanded, so they are
                // matched as text.
                return equal || p == "~/.local/bin" || p == "$HOME/.local/bin";
            });
}
