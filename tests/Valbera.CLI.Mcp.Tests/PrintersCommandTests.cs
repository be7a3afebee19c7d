/*
 * Runs the printers subcommands through Program.RunAsync with RecordingPrinters in place of the
 * platform printer service. The tests check the exit code and output as well as the calls the
 * command made. RecordingPrinters logs each add or remove as one string and answers the list,
 * exists and SID queries with fixed values. This shows which names, URL, SID and elevate flag
 * reach the service.
 */
using Valbera.Platform;

namespace Valbera.CLI.Mcp.Tests;

/// <summary>
/// <c>lordaza printers</c> as Main routes it (Program.RunAsync), with the printer service handed in: on Windows it is
/// VirtualPrinterService, which hands the script to PowerShell; here a recorder stands in its place.
/// </summary>
public class PrintersCommandTests
{
    /// <summary>
    /// Add and Remove record the call and return null. Exists is always true, and List always gives
    /// the same two printers.
    /// </summary>
    private sealed class RecordingPrinters : IVirtualPrinterService
    {
        public List<string> Calls { get; } = [];

        public Task<string?> AddAsync(string printerName, string ippUrl, string userSid, bool elevate = true)
        {
            Calls.Add($"add {printerName} {ippUrl} {userSid} {elevate}");
            return Task.FromResult<string?>(null);
        }

        public Task<string?> RemoveAsync(IReadOnlyCollection<string> printerNames, bool elevate = true)
        {
            Calls.Add($"remove {string.Join(",", printerNames)} {elevate}");
            return Task.FromResult<string?>(null);
        }

        public bool Exists(string printerName) => true;
        public string[] List() => ["Valbera – Office", "Valbera – Home"];
        public string CurrentUserSid() => "S-1-5-21-1-2-3-1001";
    }

    /// <summary>
    /// Unlike the other RunAsync helpers, this one passes the printer service and writers
    /// positionally and leaves CliConsole alone.
    /// </summary>
    private static async Task<(int ExitCode, string Stdout, string Stderr, List<string> Calls)> RunAsync(params string[] args)
    {
        var (stdout, stderr, printers) = (new StringWriter(), new StringWriter(), new RecordingPrinters());
        var exitCode = await Program.RunAsync(args, new CliHost(_ => null), printers, stdout, stderr);
        return (exitCode, stdout.ToString(), stderr.ToString(), printers.Calls);
    }

    [Fact]
    public async Task AddPassesTheNameUrlAndSidAndRemoveAllTakesTheListedPrinters()
    {
        // The name is passed with literal double quotes and reaches the service without them. The
        // SID comes from CurrentUserSid, and --elevate shows as True.
        var add = await RunAsync("printers", "add", "\"Valbera – Office\"", "http://127.0.0.1:8631/ipp/office", "--elevate");
        Assert.Equal(0, add.ExitCode);
        Assert.Equal(["add Valbera – Office http://127.0.0.1:8631/ipp/office S-1-5-21-1-2-3-1001 True"], add.Calls);
        Assert.Equal("Added Valbera – Office" + Environment.NewLine, add.Stdout);

        // --all takes the two names List returns, in that order. Without --elevate the flag is
        // False.
        var remove = await RunAsync("printers", "remove", "--all");
        Assert.Equal(0, remove.ExitCode);
        Assert.Equal(["remove Valbera – Office,Valbera – Home False"], remove.Calls);
        Assert.Equal("Removed Valbera – Office" + Environment.NewLine + "Removed Valbera – Home" + Environment.NewLine, remove.Stdout);
    }

    [Fact]
    public async Task NoSubcommandOrAMissingUrlIsUsageWithExit2AndChangesNothing()
    {
        // A bare printers command and an add without its URL both print usage to stderr, exit 2
        // and make no call.
        foreach (var args in new[] { new[] { "printers" }, ["printers", "add", "Valbera – Office"] })
        {
            var (exitCode, stdout, stderr, calls) = await RunAsync(args);
            Assert.Equal(2, exitCode);
            Assert.Equal("", stdout);
            Assert.StartsWith("Usage: lordaza printers list", stderr);
            Assert.Empty(calls);
        }
    }
}
