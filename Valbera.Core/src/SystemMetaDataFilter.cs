namespace Valbera.Core {
    using System;
    using System.IO;

    public static class SystemMetaDataFilter {
        // Exclude system metadata files in directories
        // Receives the full path of the item and checks both directories and files
        public static bool IsNotSystemMetadata(this string path) {
            string[] systemMetadataDirs = { ".git", ".svn", ".hg" };

            // Check if the path contains any of the system metadata directories
            foreach (string dir in systemMetadataDirs) {
                if (path.Contains(Path.DirectorySeparatorChar + dir + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) {
                    return false; // It's within a system metadata directory, return false
                }
            }

            // Exclude specific files
            string[] excludedFiles = {
                ".DS_Store",
                ".git",
                ".svn",
                ".hg",
                ".Thumbs.db",
                "desktop.ini",
                ".vscode",
                ".idea",
                ".gitignore",
                ".gitattributes",
                ".gitmodules"
            };

            // Exclude specific file names
            string fileName = Path.GetFileName(path);
            if (Array.Exists(excludedFiles, s => s.Equals(fileName, StringComparison.OrdinalIgnoreCase))) {
                return false;
            }

            // Exclude files starting with certain prefixes
            string[] excludedValbeRatingWith = { "~$", "~WRL" };
            foreach (string prefix in excludedValbeRatingWith) {
                if (fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
            }

            // Exclude files with certain extensions
            string[] excludedExtensions = { ".log", ".swp", ".lock", ".cfg", ".ini", ".tmp", ".bak", ".wbk", ".xlk", ".asd", ".tmp" };

            string fileExtension = Path.GetExtension(path);
            if (Array.Exists(excludedExtensions, s => s.Equals(fileExtension, StringComparison.OrdinalIgnoreCase))) {
                return false;
            }

            // If it isn't in the excluded lists and not within a system metadata directory, it's valid
            return true;
        }
    }
}
