using System;
using System.Collections.Concurrent;
using System.Threading.Channels;
using JalreTix;

namespace JalreTix
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // A named mutex, so a second copy of the agent exits at once while the first keeps
            // running.
            using (Mutex mutex = new Mutex(false, "JalreTixMutex"))
                if (mutex.WaitOne(0, false) && (OperatingSystem.IsWindows() || LockInstanceFile()))
                {
                    System.Windows.Forms.Application.Run(new Context());
                }
        }

        /// <summary>
        /// Mono keeps a named mutex inside its own process, so off Windows a lock on a file is taken
        /// as well: that lock holds across processes until this one ends.
        /// </summary>
        static FileStream _instanceLock;

        static bool LockInstanceFile()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valbera");
            Directory.CreateDirectory(folder);
            _instanceLock = new FileStream(Path.Combine(folder, "JalreTix.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                _instanceLock.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
