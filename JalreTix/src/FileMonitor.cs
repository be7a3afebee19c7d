/*
 * Watches one file by its name and calls the same parameterless callback on any create, change,
 * delete or rename, so the caller must reread the file itself to learn what changed.
 */
using System;
using System.IO;

namespace JalreTix
{
    /// <summary>
    /// Calls back whenever one file is created, changed, renamed or deleted.
    /// </summary>
    public class FileMonitor : IDisposable
    {
        private readonly FileSystemWatcher _watcher;

        public FileMonitor(string path, Action changed)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // Created first because FileSystemWatcher throws for a folder that does not exist.
            Directory.CreateDirectory(folder);

            _watcher = new FileSystemWatcher(folder, Path.GetFileName(path));
            _watcher.Changed += (obj, args) => changed();
            _watcher.Created += (obj, args) => changed();
            _watcher.Deleted += (obj, args) => changed();
            _watcher.Renamed += (obj, args) => changed();
            _watcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            _watcher.Dispose();
        }
    }
}
