using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Valbera.Core.Exceptions
{
    /// <summary>
    /// Finds the user's input files that are gone (<see cref="Valbera.Integration.FileInput.ContentPath"/>, the
    /// bytes to work from) so a failure can be told apart from one Valbera itself caused. Files inside
    /// Valbera's own temp folder are never counted.
    /// Pure file-system inspection: no Valbera state, safe to call from an integration.
    /// </summary>
    public static class MissingFiles
    {
        /// <summary>The temp root, normalized once to a path ending in its separator, or null when it
        /// can't be determined (then nothing is treated as Valbera's own files).</summary>
        private static readonly Lazy<string> TempRoot = new Lazy<string>(() =>
        {
            // Any failure, including a null root reaching WithSeparator, becomes null. Lazy then
            // caches that null for the process, so temp-file exclusion stays off rather than the
            // lookup being retried or throwing later.
            try { return WithSeparator(Valbera.Integration.IntegrationUtils.GetTempRootPath()); }
            catch (Exception) { return null; }
        });

        /// <summary>A directory path as its containment prefix: ends in exactly one separator, so a folder is
        /// never matched by a sibling sharing the same name prefix.</summary>
        private static string WithSeparator(string path) =>
            path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;

        /// <summary>True when the path is a file inside Valbera's own temp folder. Integration-facing:
        /// pure path containment, no Valbera state, safe to call from an integration.</summary>
        public static bool IsOurTempFile(string path) => IsOurTempFile(path, TempRoot.Value);

        /// <summary>
        /// Testable core: the file's folder must lie at or below the temp root. The comparison is ordinal,
        /// case-insensitive on Windows and case-sensitive elsewhere.
        /// </summary>
        internal static bool IsOurTempFile(string path, string tempRoot)
        {
            // Without a root, nothing counts as Valbera's own, so every input stays eligible for
            // the missing-file report.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(tempRoot)) return false;
            try
            {
                // GetFullPath resolves relative paths and ".." segments before containment is
                // tested. A root path has no directory name, so it becomes "" and then a bare
                // separator, which never starts with a real root. With root "/tmp/j/", the file
                // "/tmp/j/a/x" gives the parent "/tmp/j/a/" and matches, while "/tmp/j2/x" gives
                // "/tmp/j2/" and does not.
                var parent = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
                return WithSeparator(parent).StartsWith(tempRoot,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }
            catch (Exception)
            {
                // Containment is a guess used only for reporting; a path that cannot be resolved is not one
                // of Valbera's own files, and reporting never fails because of it.
                return false;
            }
        }

        /// <summary>The content paths among the inputs that no longer exist as a file or a directory,
        /// in first-seen order. Valbera's own temp files are excluded via <see cref="IsOurTempFile(string)"/>,
        /// and a path shared by several inputs is reported once.</summary>
        public static IReadOnlyList<string> MissingUserInputs(IEnumerable<Valbera.Integration.FileInput> inputs)
        {
            var missing = new List<string>();
            // A null sequence or a null entry is skipped instead of throwing.
            foreach (var input in inputs ?? Enumerable.Empty<Valbera.Integration.FileInput>())
            {
                var path = input?.ContentPath;
                // Temp files are filtered out before any disk access.
                if (string.IsNullOrEmpty(path) || IsOurTempFile(path)) continue;

                // If the existence check throws, that input is left out of the result, so a failed
                // check is never reported as missing.
                try
                {
                    // File or directory form of each input.
                    if (!File.Exists(path) && !Directory.Exists(path) && !missing.Contains(path))
                        missing.Add(path);
                }
                catch (Exception)
                {
                }
            }
            // The result is always a list and never null; it is empty when nothing is missing.
            return missing;
        }

        /// <summary>
        /// Single-file form for actions whose operand is a bare path rather than a <see cref="Valbera.Integration.FileInput"/>.
        /// Unlike <see cref="MissingUserInputs"/> there is no directory form to accept.
        /// </summary>
        public static bool IsGone(string path)
        {
            // An empty path is treated as present, not as missing.
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                // A directory at this path also counts as gone, since only the file form is
                // checked.
                return !File.Exists(path);
            }
            catch (Exception)
            {
                // Assume present, so a reporting guess never masks the real failure.
                return false;
            }
        }
    }
}
