/*
 * Handles the printers command straight from the raw arguments, outside the command parser.
 * Arguments after the command name are trimmed of spaces and double quotes, and one --elevate is
 * taken out before the subcommand is matched by name and by exact argument count. A non-null
 * string from the service counts as a failure and exits 1. Anything unmatched prints the usage
 * text and returns the usage exit code. Tests can inject the service; otherwise it comes from the
 * platform factory.
 */
using Valbera.Platform;
using System.Linq;

namespace Valbera.CLI;

public static class PrintersCommand
{
    public const string Name = "printers";

    const string Usage = "Usage: lordaza printers list\n"
        + "       lordaza printers add \"Valbera – <name>\" http://127.0.0.1:<port>/ipp/<id> [--elevate]\n"
        + "       lordaza printers remove --all [--elevate]\n"
        + "       lordaza printers remove \"Valbera – <name>\" [--elevate]\n"
        + "  The Windows printers behind Valbera's virtual printers. Removing needs an administrator;\n"
        + "  --elevate asks Windows for permission.";

    /// <summary>
    /// Only the first argument is checked, without regard to case, so "PRINTERS list" also routes
    /// here.
    /// </summary>
    public static bool IsPrinters(string[] args) => args.Length > 0 && string.Equals(args[0], Name, StringComparison.OrdinalIgnoreCase);

    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error, IVirtualPrinterService? service = null)
    {
        service ??= PlatformServiceFactory.Create().GetVirtualPrinterService();

        // The platform service can return no virtual printer service, and then the command exits
        // 1.
        if (service == null)
        {
            await error.WriteLineAsync("Virtual printers are only available on Windows.");
            return 1;
        }

        var rest = args.Skip(1).Select(item => item.Trim().Trim('"')).ToList();
        // Remove drops only the first "--elevate" and reports whether it found one. For example,
        // "remove --all --elevate" leaves [remove, --all] with elevate true, while a second
        // "--elevate" stays in the list and changes the count.
        var elevate = rest.Remove("--elevate");

        // Only the switch key is lowercased; the names and URLs in rest keep their case. Counts
        // include the subcommand itself.
        switch (rest.FirstOrDefault()?.ToLowerInvariant())
        {
            case "list" when rest.Count == 1:
                foreach (var name in service.List())
                {
                    await output.WriteLineAsync(name);
                }

                return 0;

            case "add" when rest.Count == 3:
                {
                    // A null result means success; any other string is shown as the error.
                    var created = await service.AddAsync(rest[1], rest[2], service.CurrentUserSid(), elevate);

                    if (created != null)
                    {
                        await error.WriteLineAsync(created);
                        return 1;
                    }

                    await output.WriteLineAsync("Added " + rest[1]);
                    return 0;
                }

            case "remove" when rest.Count == 2:
                {
                    // --all resolves to the printers listed at this moment, and those same names
                    // are reported as removed.
                    var targets = rest[1] == "--all" ? service.List() : [rest[1]];
                    var failed = await service.RemoveAsync(targets, elevate);

                    if (failed != null)
                    {
                        await error.WriteLineAsync(failed);
                        return 1;
                    }

                    foreach (var name in targets)
                    {
                        await output.WriteLineAsync("Removed " + name);
                    }

                    return 0;
                }

            // Wrong counts land here too, such as "add" with a name but no URL.
            default:
                await error.WriteLineAsync(Usage);
                return ExitCode.UsageError;
        }
    }
}
