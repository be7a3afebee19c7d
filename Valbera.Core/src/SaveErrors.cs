/*
 * Maps a failed save to a SaveErrorKind and then to user wording. Classify checks FileAccessErrors
 * first, then the exception type, then the platform code in an IOException's HResult, unwrapping
 * aggregates and inner exceptions. Describe builds on Classify and returns null for unrecognised
 * failures.
 */
using System.Runtime.InteropServices;
using Valbera.Core.Exceptions;
using Valbera.Core.Utils;

namespace Valbera.Core;

/// <summary>
/// Turns a failed save into one of a few plain causes, and those into wording for the user.
/// </summary>
public static class SaveErrors
{
    /// <summary>
    /// What kind of save failure this is, or <see cref="SaveErrorKind.Unknown"/> when it is not
    /// recognised. An aggregate is only classified when all of its parts are.
    /// </summary>
    public static SaveErrorKind Classify(Exception ex)
    {
        // Nested aggregates recurse through this method, so every leaf gets classified.
        if (ex is AggregateException aggregate)
        {
            var kinds = aggregate.InnerExceptions.Select(Classify).ToArray();
            // The negated All is true when any part is Unknown, and an empty aggregate also counts
            // as unrecognised; for example, Locked plus Unknown gives Unknown.
            if (kinds.Length == 0 || !kinds.All(k => k != SaveErrorKind.Unknown))
            {
                return SaveErrorKind.Unknown;
            }

            // Every part is known here, so the first speaks for the whole even when others differ:
            // Locked then DiskFull gives Locked.
            return kinds[0];
        }

        // A failure found by FileAccessErrors settles the result; kinds with no save counterpart
        // become Unknown without reaching the type checks below.
        var failure = FileAccessErrors.Find(ex);
        if (failure != null)
        {
            return failure.Kind switch
            {
                FileAccessErrorKind.NoPermission => SaveErrorKind.NoPermission,
                FileAccessErrorKind.Locked => SaveErrorKind.Locked,
                FileAccessErrorKind.DataError => SaveErrorKind.DataError,
                FileAccessErrorKind.CloudUnavailable => SaveErrorKind.CloudUnavailable,
                _ => SaveErrorKind.Unknown,
            };
        }

        // Arms run in order, so the IOException subclasses must stay above the IOException arm or
        // they would be sorted by HResult. FileNotFoundException ends as Unknown, and only the
        // last arm looks at an inner exception.
        return ex switch
        {
            null => SaveErrorKind.Unknown,
            OutputSourceGoneException => SaveErrorKind.SourceGone,
            DirectoryNotFoundException or DriveNotFoundException => SaveErrorKind.LocationUnavailable,
            PathTooLongException => SaveErrorKind.InvalidName,
            UnauthorizedAccessException => SaveErrorKind.NoPermission,
            FileNotFoundException => SaveErrorKind.Unknown,
            IOException io => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? FromWin32((uint)io.HResult)
                : FromErrno(io.HResult),
            _ => ex.InnerException != null ? Classify(ex.InnerException) : SaveErrorKind.Unknown,
        };
    }

    /// <summary>
    /// Win32 errors wrapped as HRESULTs with the 0x8007 prefix; any unlisted code maps to Unknown.
    /// </summary>
    private static SaveErrorKind FromWin32(uint hresult) => hresult switch
    {
        0x80070003 // ERROR_PATH_NOT_FOUND
            or 0x8007000F // ERROR_INVALID_DRIVE
            or 0x80070015 // ERROR_NOT_READY
            or 0x80070033 // ERROR_REM_NOT_LIST
            or 0x80070035 // ERROR_BAD_NETPATH
            or 0x80070040 // ERROR_NETNAME_DELETED
            or 0x80070043 // ERROR_BAD_NET_NAME
            or 0x800704CF // ERROR_NETWORK_UNREACHABLE
            => SaveErrorKind.LocationUnavailable,
        0x80070005 // ERROR_ACCESS_DENIED
            or 0x80070013 // ERROR_WRITE_PROTECT
            or 0x8007052E // ERROR_LOGON_FAILURE
            => SaveErrorKind.NoPermission,
        0x80070027 // ERROR_HANDLE_DISK_FULL
            or 0x80070070 // ERROR_DISK_FULL
            => SaveErrorKind.DiskFull,
        0x8007007B // ERROR_INVALID_NAME
            or 0x800700CE // ERROR_FILENAME_EXCED_RANGE
            => SaveErrorKind.InvalidName,
        0x80070020 // ERROR_SHARING_VIOLATION
            or 0x80070021 // ERROR_LOCK_VIOLATION
            => SaveErrorKind.Locked,
        0x80070050 // ERROR_FILE_EXISTS
            or 0x800700B7 // ERROR_ALREADY_EXISTS
            => SaveErrorKind.NameTaken,
        _ => SaveErrorKind.Unknown,
    };

    /// <summary>
    /// Elsewhere the HResult is read as an errno, and some numbers differ by OS, so those arms are
    /// guarded: 69 is DiskFull on macOS but Unknown on Linux.
    /// </summary>
    private static SaveErrorKind FromErrno(int errno) => errno switch
    {
        2 or 6 => SaveErrorKind.LocationUnavailable, // ENOENT, ENXIO
        1 or 13 or 30 => SaveErrorKind.NoPermission, // EPERM, EACCES, EROFS
        28 => SaveErrorKind.DiskFull, // ENOSPC
        69 when RuntimeInformation.IsOSPlatform(OSPlatform.OSX) => SaveErrorKind.DiskFull, // EDQUOT
        122 when RuntimeInformation.IsOSPlatform(OSPlatform.Linux) => SaveErrorKind.DiskFull, // EDQUOT
        63 when RuntimeInformation.IsOSPlatform(OSPlatform.OSX) => SaveErrorKind.InvalidName, // ENAMETOOLONG
        36 when RuntimeInformation.IsOSPlatform(OSPlatform.Linux) => SaveErrorKind.InvalidName, // ENAMETOOLONG
        17 or 20 => SaveErrorKind.NameTaken, // EEXIST, ENOTDIR
        _ => SaveErrorKind.Unknown,
    };

    /// <summary>
    /// With no source path, a failure is never blamed on reading the source.
    /// </summary>
    public static string? Describe(Exception ex, string? filePath) => Describe(ex, filePath, null);

    /// <summary>
    /// Wording for a failed save, or null when the failure is not recognised.
    /// </summary>
    public static string? Describe(Exception ex, string? filePath, string? sourcePath)
    {
        // FileAccessErrors wording applies only when that helper finds a failure and Classify also
        // recognises it; otherwise the fixed sentences below are used.
        var failure = FileAccessErrors.Find(ex);
        if (failure != null && Classify(ex) != SaveErrorKind.Unknown)
        {
            // The full path of the file named by the failure's cause, or null when none is found.
            var failedPath = SkillFailureMapper.FileOf(failure.Cause, Array.Empty<string>())?.FullName;
            // The source is blamed when a source path is given and either the failure is a data or
            // cloud error or the failed file is the source, with full paths compared ignoring
            // case.
            var fromSource = !string.IsNullOrEmpty(sourcePath)
                && (failure.Kind is FileAccessErrorKind.DataError or FileAccessErrorKind.CloudUnavailable
                    || string.Equals(failedPath, Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase));
            var action = fromSource ? "read the source to save the output" : "save the output";
            // The path shown is the failed file when known, otherwise the source if blamed,
            // otherwise the output.
            return FileAccessErrors.Describe(ex, action, failedPath ?? (fromSource ? sourcePath : filePath));
        }

        // For example, 'C:\out\a.pdf' quotes both the file and 'C:\out'; a bare 'a.pdf' has an
        // empty directory, so the folder reads 'the output folder'.
        var file = string.IsNullOrEmpty(filePath) ? "the output" : "'" + filePath + "'";
        var directory = string.IsNullOrEmpty(filePath) ? null : Path.GetDirectoryName(filePath);
        var folder = string.IsNullOrEmpty(directory) ? "the output folder" : "'" + directory + "'";

        // SourceGone reuses the exception's own message, and Unknown returns null.
        return Classify(ex) switch
        {
            SaveErrorKind.LocationUnavailable => $"Could not save {file}: {folder} is not available. The drive may have been removed or the network location may be unreachable.",
            SaveErrorKind.NoPermission => $"Could not save {file}: permission to write to {folder} was denied.",
            SaveErrorKind.DiskFull => $"Could not save {file}: the disk is full.",
            SaveErrorKind.InvalidName => $"Could not save {file}: the file name or path is not valid here, or too long. Choose a shorter output folder or path template.",
            SaveErrorKind.Locked => $"Could not save {file}: the existing file is open in another application.",
            SaveErrorKind.NameTaken => $"Could not save {file}: a file or folder with the same name is in the way.",
            SaveErrorKind.SourceGone => ex.Message,
            _ => null,
        };
    }
}
