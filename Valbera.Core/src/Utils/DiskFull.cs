using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Valbera.Integration.Exceptions;

namespace Valbera.Core.Utils
{
    /// <summary>
    /// Recognises "the disk is full" anywhere in an exception chain, unwrapping aggregates and inner
    /// exceptions, and describes it with the volume that filled up and how much is left on it.
    /// </summary>
    public static class DiskFull
    {
        /// <summary>
        /// The disk-full exception somewhere in the chain, or <c>null</c> when there isn't one.
        /// </summary>
        public static Exception Find(Exception ex)
        {
            // The seen set stops a chain that loops back on itself, and the cap of 50 bounds the
            // walk on a very wide or deep tree.
            var seen = new HashSet<Exception>();
            var stack = new Stack<Exception>();

            if (ex != null)
            {
                stack.Push(ex);
            }

            while (stack.Count > 0 && seen.Count < 50)
            {
                var current = stack.Pop();
                // The same exception reached twice through different aggregates is inspected once.
                if (!seen.Add(current))
                {
                    continue;
                }

                // A disk-full failure is reported as soon as it is reached, so an earlier
                // unrelated inner exception never hides it.
                if (current is DiscFullException || current is IOException io && io.IsDiskFull())
                {
                    return current;
                }

                // An aggregate's own InnerException is only its first inner one, so all of them
                // are pushed instead.
                if (current is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.InnerExceptions)
                    {
                        stack.Push(inner);
                    }
                }
                else if (current.InnerException != null)
                {
                    stack.Push(current.InnerException);
                }
            }

            return null;
        }

        /// <summary>
        /// Whether the job failed because a disk ran out of space.
        /// </summary>
        public static bool IsDiskFull(Exception ex)
        {
            return Find(ex) != null;
        }

        /// <summary>
        /// The disk-full failure as an admitted one, with the volume in its text, ready to throw.
        /// </summary>
        public static DiscFullException ToException(Exception ex, string path = null)
        {
            // An existing DiscFullException is reused and keeps any text already set; only a
            // missing text is filled in.
            if (ex is DiscFullException own)
            {
                own.ErrorText ??= Describe(ex, path);
                return own;
            }

            return new DiscFullException(ex)
            {
                ErrorText = Describe(ex, path),
            };
        }

        /// <summary>
        /// Writability of a directory that says why, rather than that, when the volume is out of
        /// space: the probe writes a file, and a folder you can't create one in is the same wording.
        /// </summary>
        public static string WhyNotWritable(string directory, string noPermissionText)
        {
            try
            {
                Valbera.Integration.Utils.FileUtils.IsDirectoryWritable(directory);
                return null;
            }
            catch (Exception ex) when (IsDiskFull(ex))
            {
                // The folder is made absolute so it can be matched against drive roots, which are
                // absolute.
                return Describe(
                    System.IO.Path.GetFullPath(directory),
                    System.IO.Path.GetTempPath(),
                    DriveRoots(),
                    FreeBytes,
                    isFolder: true
                );
            }
            catch (Exception)
            {
                // Any other failure of the probe is reported with the caller's permission wording.
                return noPermissionText;
            }
        }

        /// <summary>
        /// The specific message, on the three pieces of evidence it will fit: the path the failure
        /// names, the temp folder this machine writes to, and how much is left. Without a path it
        /// can't say which disk, so it says that rather than guessing one.
        /// </summary>
        public static string Describe(Exception ex, string path = null)
        {
            // A path quoted in the failure's own message wins over the caller's path, since it
            // names what actually failed.
            var named = PathIn(Find(ex) ?? ex) ?? path;

            return Describe(
                named,
                System.IO.Path.GetTempPath(),
                DriveRoots(),
                FreeBytes
            );
        }

        /// <summary>
        /// The message, from the evidence itself, so it can be tested without a volume to fill.
        /// </summary>
        internal static string Describe(
            string path,
            string tempPath,
            IEnumerable<string> driveRoots,
            Func<string, long?> freeBytes,
            bool isFolder = false
        )
        {
            if (string.IsNullOrEmpty(path))
            {
                return "There isn't enough free disk space to finish. Free up some disk space and try again.";
            }

            var drive = DriveOf(path, driveRoots);
            // A path on no known volume gets the same general text as no path at all, rather than
            // a wrong drive.
            if (drive == null)
            {
                return "There isn't enough free disk space to finish. Free up some disk space and try again.";
            }

            var left = freeBytes(drive);
            // Free space is left out when the volume can't be queried, instead of showing a zero.
            var leftText = left.HasValue ? " (" + FormatBytes(left.Value) + " free)" : "";

            // Writes into the temp folder are worded as temporary files, since the user did not
            // choose that folder.
            if (!string.IsNullOrEmpty(tempPath) && IsUnder(path, tempPath))
            {
                return $"There isn't enough free disk space on {drive}{leftText} for Valbera's temporary files "
                    + $"({tempPath.TrimEnd('/', '\\')}). Free up space on {drive} and try again.";
            }

            return $"There isn't enough free disk space on {drive}{leftText} to write {(isFolder ? "to " : "")}{path}. "
                + $"Free up space on {drive} and try again.";
        }

        /// <summary>
        /// The path the disk-full message itself names, when it has one: <c>No space left on device : '/x/y.bin'</c>.
        /// </summary>
        internal static string PathIn(Exception ex)
        {
            if (ex == null || ex.Message == null)
            {
                return null;
            }

            // Takes the last single-quoted part at the end of the message, allowing a trailing dot
            // and spaces; for "No space left on device : '/x/y.bin'" this gives /x/y.bin.
            var match = Regex.Match(ex.Message, @"'([^']+)'\s*\.?\s*$");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// The volume a path is on: the longest root it starts with, kept whole so a mount point
        /// and the drive under it stay different answers.
        /// </summary>
        internal static string DriveOf(string path, IEnumerable<string> driveRoots)
        {
            // Longest root first, so with roots "/" and "/mnt/data" a path "/mnt/data/a" is on
            // "/mnt/data".
            return driveRoots
                .Where(r => !string.IsNullOrEmpty(r) && IsUnder(path, r))
                .OrderByDescending(r => r.Length)
                .FirstOrDefault();
        }

        private static bool IsUnder(string path, string root)
        {
            // A case-insensitive volume treats the two cases as the same place, so comparing
            // them case-sensitively would miss a folder written in another case.
            var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            // A trailing separator is dropped so "C:\" and "C:" compare alike, but a root of one
            // character such as "/" is kept whole.
            var r = root.Length > 1 ? root.TrimEnd('/', '\\') : root;
            if (!path.StartsWith(r, comparison))
            {
                return false;
            }

            // "C:\temporary" is not under "C:\temp", and "/tmp2" is not under "/tmp".
            return path.Length == r.Length
                || r.EndsWith("/")
                || r.EndsWith("\\")
                || path[r.Length] == '/'
                || path[r.Length] == '\\';
        }

        /// <summary>
        /// Gigabytes from one gigabyte up, megabytes below that.
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            // 1536 MB prints as "1.5 GB"; 500 MB prints as "500 MB".
            return bytes >= 1024L * 1024 * 1024
                ? $"{bytes / (1024.0 * 1024 * 1024):0.#} GB"
                : $"{bytes / (1024.0 * 1024):0} MB";
        }

        private static IEnumerable<string> DriveRoots()
        {
            try
            {
                // Any failure listing drives yields no roots, which leads to the general message
                // rather than an error.
                return DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName).ToList();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        private static long? FreeBytes(string root)
        {
            try
            {
                return new DriveInfo(root).AvailableFreeSpace;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
