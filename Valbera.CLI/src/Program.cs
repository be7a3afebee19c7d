using System.Text;
using Valbera.Core.Storage.Models;
using Valbera.License.Client;
using Valbera.Platform;
using Valbera.Platform.Windows;

namespace Valbera.CLI;

public class Program
{
    static async Task<int> Main(string[] args)
    {
        // The raw command line, for the parser.
        CliParser.ProcessArguments = args;

        // Code-page encodings, and UTF-8 without a BOM on redirected output and error streams.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            // Only redirected streams are switched to UTF-8 without a BOM, so a pipe or file gets
            // no leading BOM while an interactive console keeps its own encoding.
            if (Console.IsOutputRedirected)
            {
                Console.OutputEncoding = new UTF8Encoding(false);
            }

            if (Console.IsErrorRedirected)
            {
                // AutoFlush keeps error text from sitting in the writer's buffer when the process
                // exits.
                Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
            }
        }
        catch (Exception)
        {
            // No console attached (a service, a detached process): leave the encoding alone.
        }

        var arguments = CliParser.CommandLineArguments();

        var host = new CliHost();
        // The exit code from the command can be remapped by install channel and surface before it
        // is returned.
        return ExitCode.ForChannel(await RunAsync(arguments, host), arguments, InstallChannel.Current, host.Surface);
    }

    // Routes the printers command to its own handler and everything else to the parser.
    internal static async Task<int> RunAsync(string[] arguments, CliHost host, IVirtualPrinterService? printers = null, TextWriter? output = null, TextWriter? error = null)
    {
        // Virtual printer management: lists, adds and removes the Windows printers behind Valbera's virtual printers.
        if (PrintersCommand.IsPrinters(arguments))
        {
            // Printers bypasses the parser, so it takes the raw argument array with the command
            // name at index 0.
            return await PrintersCommand.RunAsync(arguments, output ?? Console.Out, error ?? Console.Error, printers);
        }

        // Everything else, and a no-argument run.
        return await CliParser.InvokeAsync(host, arguments);
    }
}
