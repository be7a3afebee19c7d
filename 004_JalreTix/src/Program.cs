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
                if (mutex.WaitOne(0, false))
                {
                    System.Windows.Forms.Application.Run(new Context());
                }
        }
    }
}
