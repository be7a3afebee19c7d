using System;
using System.IO;

namespace Valbera.Platform.Custom
{
    /// <summary>
    /// A folder's custom icon, as Windows keeps it: a hidden desktop.ini in the folder names the
    /// icon, and the folder is marked read-only so that the shell reads that file.
    /// </summary>
    public static class FolderIcon
    {
        public const string FileName = "desktop.ini";

        /// <param name="iconResource">A file and icon index, such as "C:\Program Files\Valbera\Valbera.exe,0".</param>
        public static void Set(string folderPath, string iconResource)
        {
            var file = Path.Combine(folderPath, FileName);

            // A desktop.ini from an earlier call is hidden and read by the system; it is made
            // writable before it is replaced.
            if (File.Exists(file))
                File.SetAttributes(file, FileAttributes.Normal);

            File.WriteAllText(file, "[.ShellClassInfo]\r\nIconResource=" + iconResource + "\r\n");
            File.SetAttributes(file, FileAttributes.Hidden | FileAttributes.System);

            // Elsewhere read-only takes away the right to add files, which a trigger folder needs.
            if (OperatingSystem.IsWindows())
                File.SetAttributes(folderPath, File.GetAttributes(folderPath) | FileAttributes.ReadOnly);
        }

        public static void Remove(string folderPath)
        {
            var file = Path.Combine(folderPath, FileName);
            if (File.Exists(file))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            if (OperatingSystem.IsWindows() && Directory.Exists(folderPath))
                File.SetAttributes(folderPath, File.GetAttributes(folderPath) & ~FileAttributes.ReadOnly);
        }
    }
}
