/*
 * Checks how a command line the parser refuses is reported. With --json it is a single error
 * document on stdout with nothing on stderr; without it, text and help go to stderr and stdout
 * stays empty. Both cases exit with 2. RunAsync redirects CliConsole to its own writers, passes
 * the same writers to Program.RunAsync, and resets the console state in finally.
 */
using System.Text.Json;
using Valbera.CLI;

namespace Valbera.CLI.Tests;

/// <summary>A command line the parser refuses, as Main runs it: Program.RunAsync through CliParser.</summary>
public class UsageErrorTests
{
    private static async Task<(int ExitCode, string Stdout, string Stderr)> RunAsync(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        CliConsole.Out = stdout;
        CliConsole.Error = stderr;
        try
        {
            var exitCode = await Program.RunAsync(args, new CliHost(_ => null), output: stdout, error: stderr);
            return (exitCode, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            CliConsole.Out = null;
            CliConsole.Error = null;
            CliConsole.Json = false;
        }
    }

    [Fact]
    public async Task UnknownOptionWithJsonIsOneErrorDocumentAndExit2()
    {
        // -x is no option of lordaza, and not a skill parameter (--Name value) either.
        var (exitCode, stdout, stderr) = await RunAsync("-i", "photo.png", "-c", "convert to jpg", "-x", "--json");

        Assert.Equal(2, exitCode);
        using var document = JsonDocument.Parse(stdout);
        Assert.Equal("error", document.RootElement.GetProperty("status").GetString());
        var error = document.RootElement.GetProperty("error");
        Assert.Equal("UsageError", error.GetProperty("code").GetString());
        Assert.StartsWith("Unrecognized command or argument '-x'", error.GetProperty("message").GetString());
        // Next points to the help command.
        Assert.Equal("lordaza --help", error.GetProperty("next").GetString());
        Assert.Equal("", stderr);
    }

    [Fact]
    public async Task UnknownCommandShowsTheErrorAndHelpOnStderrAndExit2()
    {
        var (exitCode, stdout, stderr) = await RunAsync("frobnicate");

        Assert.Equal(2, exitCode);
        Assert.Equal("", stdout);
        Assert.Contains("'frobnicate' is not a lordaza command.", stderr);
        // The help shown lists the commands, with version among them.
        Assert.Contains("version", stderr);
    }
}
