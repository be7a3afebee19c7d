using System.Text.RegularExpressions;

namespace Valbera.Integration.Exceptions;

/// <summary>
/// Picks the meaningful "this is what went wrong" line out of a block of tool
/// output (ExifTool / FFmpeg / ... stderr) for the copilot's grounded analysis -
/// e.g. <c>Warning: [minor] Bad ColorComponents value in JPEG - file</c> -
/// instead of handing the raw multi-line dump to the AI to sift through.
/// Deliberately Valbera-neutral: any job cmdlet/plugin that runs a
/// foreign tool can use it.
/// </summary>
public static class ErrorLines
{
    /// <summary>
    /// Upper bound on the returned line, counting the trailing ellipsis: longer lines keep 199
    /// characters plus "…".
    /// </summary>
    const int MaxLength = 200;

    // the line that actually says something went wrong, most specific first.
    // "no match / mismatch" is deliberately NOT here - ExifTool says
    // "nothing to do, no match with MIMEType or Orientation tags", which is an
    // informational ABORT, and the phrases tried first ("IgnoreMinorErrors need
    // to be enabled") are the same aborted branch. Matching them is what made
    // the copilot announce a catastrophic EXIF failure on a photo whose single
    // minor warning had already been skipped.
    static readonly Regex ErrorWord = new(
        "error|exception|fail|panick|cannot|can't|can not|unable|invalid|not supported|unsupported|not found|no such|denied",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Long path names (the launcher redirects output to a temp file, under
    // .../AppData/Local/Temp/valbera.toolout.*)) are pure noise in the
    // diagnosis message - and they would leak a local username into something
    // that can be model-visible. Return null when nothing useful remains.
    public static string? Pick(string? output, string? filePath = null)
    {
        if (string.IsNullOrWhiteSpace(output))
            return null;

        // Splitting on '\n' and trimming also strips '\r', so both Windows and Unix line endings
        // work; blank lines are dropped.
        var lines = output
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        // Prefer an actual error line; otherwise any non-warning line; otherwise anything.
        var pick = lines.FirstOrDefault(l => !Warning.IsMatch(l) && ErrorWord.IsMatch(l))
            ?? lines.FirstOrDefault(l => !Warning.IsMatch(l))
            ?? lines.FirstOrDefault();

        // Only null when every line was blank, which the earlier whitespace check already
        // excludes, so non-empty output always yields a line.
        return pick == null ? null : Clean(pick, filePath);
    }

    /// <summary>
    /// Strips folder paths first and truncates afterwards, so the length limit applies to the
    /// shortened text.
    /// </summary>
    public static string Clean(string line, string? filePath = null)
    {
        line = CleanFolders(line, filePath);

        // A 250-character line becomes 199 characters plus "…", which is exactly MaxLength.
        if (line.Length > MaxLength)
            line = line[0..(MaxLength - 1)] + "…";
        return line;
    }

    /// <summary>
    /// Reduces the given file path to its bare name, then removes any other directory prefixes the
    /// Folder pattern recognises.
    /// </summary>
    public static string CleanFolders(string line, string? filePath = null)
    {
        // compress path
        if (!string.IsNullOrEmpty(filePath))
        {
            try
            {
                // Path.GetFileName can throw ArgumentException on some platforms for paths with
                // invalid characters; the line is then left unchanged for the folder pass.
                line = line.Replace(filePath, Path.GetFileName(filePath));
            }
            catch(ArgumentException)
            {
            }
        }

        // compress folders
        return Folder.Replace(line, "").Trim();
    }

    /// <summary>
    /// True for a null-free exception whose message is empty or is the runtime's generic "Exception
    /// of type ... was thrown." text, meaning it says nothing useful.
    /// </summary>
    public static bool IsDefaultMessage(Exception? ex) =>
        ex != null && (string.IsNullOrWhiteSpace(ex.Message) ||
                       ex.Message == "Exception of type '" + ex.GetType().FullName + "' was thrown.");

    /// <summary>
    /// Matches lines starting with "warn" or "warning" after optional punctuation, such as
    /// "Warning:" or "[warn]"; these are skipped when choosing the error line.
    /// </summary>
    static readonly Regex Warning = new(
        @"^\W*warn(ing)?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A file path: either a rooted path (with backslash or forward slash separators),
    /// or a Unix user home path. Removes the directory part.
    /// </summary>
    static readonly Regex Folder = new(
    @"(?:[A-Za-z]:|\\\\[^\\/\s]+)[\\/](?:[^\\/:*?""<>|\r\n]*[\\/])*|(?:/(?:Users|home|tmp|var|private|Volumes)/)(?:[^/\s""']*/)*",
    RegexOptions.Compiled);

}
