using System;
using System.Linq;
using System.Threading;
using Valbera.Utils;
using Splat;

namespace Valbera;

public class SingleInstanceManager : IEnableLogger
{
    public static bool AllowsMultipleInstances(string[] args)
    {
        // Prefix match, ignoring case: "-allow-multiple-instances=true" also counts. Null arrays
        // and null entries are tolerated.
        return args != null && args.Any(e => e != null && 
                                             (e.StartsWith("-allow-multiple-instance", StringComparison.CurrentCultureIgnoreCase) ||
                                              e.StartsWith("-allowMultipleInstance", StringComparison.CurrentCultureIgnoreCase)));
    }
    
    public Mutex TryAcquireMutex(string[] args)
    {
        this.Log().Debug("Trying to acquire mutex.");
        
        // The system-wide name "Valbera" makes every copy contend for one mutex; the first
        // process creates and owns it.
        var mutex = new Mutex(true, "Valbera", out var createdNew);
        
        // A second copy never gets past this point: it forwards its arguments and the process
        // exits.
        if(!createdNew)
            SendArgumentAndExit(ProgramArgsUtils.Parse(args));
        
        this.Log().Debug("Mutex acquired.");
        return mutex;
    }
    
    private void SendArgumentAndExit(ProgramArgs args)
    {
        try
        {
            // Resolve input patterns to absolute paths before handing the
            // request to the other instance — otherwise the other instance
            // would treat relative paths as files relative to its own
            // working directory rather than the directory of whoever ran
            // the CLI command.
            args.InputPatterns = ProgramArgsUtils.AbsoluteInputPatterns(args);

            var serialized = ProgramArgsUtils.Serialize(args);
            this.Log().Debug("Mutex not acquired. Sending " + serialized);
            // Send the serialized arguments to the running instance over the named pipe.
            var namedPipeManager = new NamedPipeManager(Core.Properties.Resources.NamedPipesName);
            // The running instance is given up to 300 for the write before this process gives up.
            namedPipeManager.Write(serialized, 300);
        }
        finally
        {
            // Exits even when the hand-off throws, so a second copy never keeps running.
            Environment.Exit(0);
        }
    }
}
