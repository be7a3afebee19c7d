using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valbera.Integration;
using Valbera.Integration.Meta;
using Valbera.Integration.Meta.FileTypeDetector;
using Valbera.Core.Exceptions;
using Valbera.Utils;
using Polly;

namespace Valbera.Core;

public static class FileInputFactory
{
    class ProcessRequest
    {
        public ProcessRequest(string filePath, string folder, string tag)
        {
            FilePath = filePath;
            Tag = tag;
            Folder = folder;
            // Files without an extension each get a unique Group, so they are never detected as a
            // batch with other files.
            Group = Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(Group))
            {
                Group = Guid.NewGuid().ToString();
            }
        }

        public string FilePath { get; }
        public string Tag { get; }
        public string Folder { get; }
        public string? FileTypeId { get; set; }
        public string Group { get; }
        public FileTypeDetector.FileMatchType FileMatchType { get; set; }
        
        public FileInput ToFileInput()
        {
            return new FileInput(FilePath, FileTypeId, Folder, Tag, FileMatchType);
        }
    }

    private static async Task Detect(IGrouping<string, ProcessRequest> group, List<FileType> fileTypes)
    {
        // Find the best match for each file in the group. (This is put in a function, because it is asynchronous)
        FileType? fileTypeMatch = null;
        FileTypeDetector.FileMatchType fileMatchType = default;

        // Detection runs on one file at a time and stops at the first success; that result then
        // applies to every file in the group.
        foreach (var (request, index) in group.Select((e, i) => (e, i)))
        {
            try
            {
                (
                    fileTypeMatch,
                    fileMatchType
                ) = await Policy
                    .Handle<Exception>(
                        IsAccessFailure
                    )
                    .WaitAndRetryAsync(
                        2,
                        _ => TimeSpan.FromMilliseconds(500)
                    )
                    .ExecuteAsync(
                        () => FileTypeDetector.GetBestMatch(
                            new FileInfo(request.FilePath),
                            fileTypes
                        )
                    );
                break;
            }
            catch (Exception e) when (IsAccessFailure(e))
            {
                // Only when every file has failed with an access error is the match set to None;
                // earlier failures just move on to the next file.
                if (index == group.Count() - 1)
                {
                    // the final attempt failed, so we want to set it to none
                    // this will cause the files to fail detection, instead of crash / kill the application.
                    fileMatchType = FileTypeDetector.FileMatchType.None;
                }
            }
        }

        foreach (var match in group)
        {
            // A group with no readable file gets a null FileTypeId.
            match.FileTypeId = fileTypeMatch?.Id;
            match.FileMatchType = fileMatchType;
        }
    }

    public static async Task<FileInput[]?> CreateFileInputs(string[] patterns, Func<string, bool> isAdded, string workingDirectory, bool recursiveSearch, ICollection<string>? inaccessibleDirectories = null, ICollection<InvalidInputPathException>? invalidPaths = null)
    {
        // A null or empty pattern list gives null, unlike an empty array when patterns match no
        // usable file.
        if (patterns is null || !patterns.Any())
        {
            return null;
        }

        var requests = patterns.SelectMany(e => ToPushPathRequests(e, recursiveSearch, workingDirectory, inaccessibleDirectories, invalidPaths))
            .Where(e => isAdded == null || isAdded(e.FilePath) == false)
            .Where(e => File.Exists(e.FilePath))
            .Where(e => IsFilePathVisibleToSystem(e.FilePath))
            .Where(e => e.FilePath.IsNotSystemMetadata())
            .ToList();

        try
        {
            // Natural sort by file name, so "file2" comes before "file10"; if sorting fails, the
            // order found is kept.
            requests = NaturalSorting.Sort(requests, x => Path.GetFileName(x.FilePath));
        }
        catch (Exception) { }

        // Detection runs concurrently, one task for each extension group.
        if (requests.Any())
        {
            var fileTypes = FileTypes.List.Value.Values.ToList();

            // query file system & content for each request, esp for multi-extension file types (XML vs OOXML, TXT vs X12, ZIP vs OOXML, etc.)
            // detect all files matching same extension at the same directory, just once
            await Task.WhenAll(requests
                .GroupBy(e => e.Group)
                .Select(e => Detect(e, fileTypes))
            );

            return requests.Select(e => e.ToFileInput()).ToArray();
        }
        return Array.Empty<FileInput>();
    }

    private static IEnumerable<ProcessRequest> ToPushPathRequests(string pattern, bool recursiveSearch, string workingDirectory, ICollection<string>? inaccessibleDirectories, ICollection<InvalidInputPathException>? invalidPaths)
    {
        // Any "|" suffix becomes the tag, though the full pattern, including "|tag", is still what
        // is matched.
        pattern = pattern.Trim().Trim('"');
        string? tag = null;
        var indexOfPipe = pattern.IndexOf('|');
        if (indexOfPipe != -1)
        {
            tag = pattern.Substring(indexOfPipe + 1);
        }

        IEnumerable<(string, string)> filePaths;
        try
        {
            filePaths = FilePatternMatcher.Match(pattern, workingDirectory, recursiveSearch, inaccessibleDirectories);
        }
        catch (InvalidInputPathException e) when (invalidPaths != null)
        {
            invalidPaths.Add(e);
            yield break;
        }

        foreach (var (filePath, folder) in filePaths)
        {
            yield return new(filePath, folder, tag);
        }
    }

    /// <summary>
    /// The message to show the user when one or more of the paths Valbera was asked to add was rejected.
    /// </summary>
    public static string? InvalidPathsMessage(IEnumerable<InvalidInputPathException> invalidPaths)
    {
        // Only the first rejection for each path is kept, and the message shows just the first
        // one, plus a count of the rest.
        var distinct = invalidPaths.GroupBy(e => e.Path).Select(e => e.First()).ToArray();
        if (distinct.Length == 0)
        {
            return null;
        }

        var more = distinct.Length > 1 ? $" (and {distinct.Length - 1} more)" : "";
        return $"Valbera can't add \"{distinct[0].Path}\"{more}: {distinct[0].Message}";
    }

    /// <summary>
    /// The message to show the user when one or more folders Valbera could not open were skipped.
    /// </summary>
    /// <param name="directories">The folders Valbera could not open.</param>
    /// <param name="grantTo">The application to be granted access (for example, "Valbera.app").</param>
    public static string? InaccessibleDirectoriesMessage(IEnumerable<string> directories, string grantTo)
    {
        var distinct = directories.Distinct().ToArray();
        if (distinct.Length == 0)
        {
            return null;
        }

        var more = distinct.Length > 1 ? $" and {distinct.Length - 1} more" : "";
        var message = $"Valbera is not allowed to open the folder \"{distinct[0]}\"{more}, so the files in it were not added.";

        if (OperatingSystem.IsMacOS())
        {
            return message + Environment.NewLine + Environment.NewLine
                + "To allow it, open System Settings → Privacy & Security → Files and Folders (or Full Disk Access) and allow " + grantTo + "; " +
                "on macOS 12 and older this is under System Preferences → Security & Privacy → Privacy. Then add the files again.";
        }
        return message + Environment.NewLine + Environment.NewLine + "Ensure that you are allowed to access it.";
    }

    internal static bool IsFilePathVisibleToSystem(string path) {
        try {
            return File.GetAttributes(path).HasFlag(FileAttributes.Hidden) == false;
        }
        catch (Exception) {
            // Any error reading the attributes counts as not visible, so the file is excluded.
            return false;
        }
    }

    internal static bool IsAccessFailure(Exception e) {
        return e is IOException or UnauthorizedAccessException;
    }
}
