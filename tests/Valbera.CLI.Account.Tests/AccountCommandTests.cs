/*
 * Runs the account commands (doctor, register, unregister, account, upgrade, login, version)
 * through Program.RunAsync against a licence server built from MapLicenseRoutes, and checks the
 * exit code and the JSON or text each leaves behind. InitializeAsync must finish before any test
 * runs. It sets a fresh XDG_CONFIG_HOME, starts the server and points the static
 * ServiceEndpoints.LicenseUrl at it. Tests that need an existing activation first write one with
 * StoreActivation and then run a command. RunAsync captures both writers and restores CliConsole
 * afterwards. The last test calls PlanServices.WaitAsync directly to reach the purchase wait that
 * lies behind the refusal.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using StandInServer;
using Valbera.CLI;
using Valbera.Core;
using Valbera.Core.Storage;
using Valbera.License.Client;

namespace Valbera.CLI.Account.Tests;

/// <summary>
/// The account commands as Main runs them (Program.RunAsync), against the licence stand-in on a free loopback
/// port, each test with a settings folder of its own. The stand-in refuses everything.
/// </summary>
public class AccountCommandTests : IAsyncLifetime
{
    private WebApplication _server = null!;

    public async Task InitializeAsync()
    {
        // This is a process-wide variable, set before anything opens storage. Each InitializeAsync
        // run gives it a new temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("valbera-acct").FullName);
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system pick a free port. The real address is known only once
        // StartAsync has run.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        _server.MapLicenseRoutes();
        await _server.StartAsync();
        // Urls is read after StartAsync, when it holds the port actually bound. LicenseUrl is a
        // static shared by everything in the process.
        ServiceEndpoints.LicenseUrl = _server.Urls.First() + "/";
    }

    /// <summary>
    /// Stops and disposes the server. The temporary settings folder is left in place.
    /// </summary>
    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Runs one command line as Main would and returns its exit code with everything written to
    /// stdout and stderr. The same writers go both to CliConsole and to Program.RunAsync, so output
    /// from either path is captured. The finally clears them and resets Json even when the command
    /// throws, so the next run starts from the defaults.
    /// </summary>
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

    /// <summary>The activation a computer registered earlier keeps in its settings.</summary>
    private static Guid StoreActivation(string? email = null, string? product = null)
    {
        // The storage is disposed at the end of the method, after Update has stored the settings.
        using var storage = new StorageService();
        var settings = storage.ClientSettings.Instance(null);
        settings.FingerPrint = "fingerprint";
        // An email makes a named activation and no email an anonymous one. A product name fills
        // both Name and Key of CurrentProduct, so "Free" gives Name = Key = "Free".
        settings.Activation = new Activation
        {
            ActivationId = Guid.NewGuid(),
            Email = email,
            IsAnonymous = email == null,
            CurrentProduct = product == null ? null : new Activation.Product { Name = product, Key = product }
        };
        storage.ClientSettings.Update(settings);
        // The id is returned so a test can match it against what a command reports.
        return settings.Activation.ActivationId;
    }

    /// <summary>
    /// Takes the error object from stdout, which must hold exactly one JSON document. Invalid JSON
    /// throws JsonException and a missing error property throws KeyNotFoundException, either of
    /// which fails the test.
    /// </summary>
    private static JsonElement Error(string stdout) => JsonDocument.Parse(stdout).RootElement.GetProperty("error");

    [Fact]
    public async Task DoctorReportsTheStoredActivationRejected()
    {
        var id = StoreActivation();

        // doctor runs without --json, yet its stdout is parsed below as one JSON document.
        var (exitCode, stdout, _) = await RunAsync("doctor");

        Assert.Equal(1, exitCode);
        var result = JsonDocument.Parse(stdout).RootElement;
        // The id reported comes from the stored settings, and the account source is reported as
        // cached while the service answers NOT_FOUND.
        Assert.Equal(id, result.GetProperty("configuredActivationId").GetGuid());
        Assert.Equal("rejected", result.GetProperty("activationStatus").GetString());
        Assert.Equal("NOT_FOUND", result.GetProperty("reason").GetString());
        Assert.Equal("cached", result.GetProperty("accountSource").GetString());
    }

    [Fact]
    public async Task RegisterWithAKeyTheServiceDoesNotKnowIsAUsageError()
    {
        // The key arrives padded with spaces and in upper case. The expected message shows it
        // trimmed and lower-cased.
        var (exitCode, stdout, _) = await RunAsync("register", " 0F8FAD5B-D9CB-469F-A165-70867728950E ", "--json");

        // This gives exit 2 with UsageError, while unregister below gets 6 with ServiceError for
        // an activation the service also does not know.
        Assert.Equal(2, exitCode);
        Assert.Equal("UsageError", Error(stdout).GetProperty("code").GetString());
        Assert.Equal("No account found with activation code '0f8fad5b-d9cb-469f-a165-70867728950e'. Try again.", Error(stdout).GetProperty("message").GetString());
    }

    [Fact]
    public async Task UnregisterOfAnActivationTheServiceDoesNotKnowIsAServiceError()
    {
        StoreActivation();

        var (exitCode, stdout, _) = await RunAsync("unregister", "--json");

        Assert.Equal(6, exitCode);
        Assert.Equal("ServiceError", Error(stdout).GetProperty("code").GetString());
        Assert.Equal("Valbera's licence service answered ActivationNotFound (401).", Error(stdout).GetProperty("message").GetString());
    }

    [Fact]
    public async Task AccountEndsInTheRefusedRegistrationWithItsHint()
    {
        // Without --json, stdout stays empty and the error with its next step goes to stderr.
        var (exitCode, stdout, stderr) = await RunAsync("account");

        Assert.Equal(6, exitCode);
        Assert.Equal("", stdout);
        Assert.Contains("Valbera's licence service answered REJECTED (401).", stderr);
        Assert.Contains("Next: lordaza doctor", stderr);
    }

    [Fact]
    public async Task UpgradeWaitEndsInTheRefusalBeforeAnyLinkOrWait()
    {
        // Exit 6 is the refusal; the 2s timeout is never reached. Compare the 7 that PurchaseWait
        // gets from the wait itself.
        var (exitCode, stdout, _) = await RunAsync("upgrade", "--wait", "--timeout", "2s", "--json");

        Assert.Equal(6, exitCode);
        // One document: the error, with no "waiting" line before it.
        Assert.Equal("error", JsonDocument.Parse(stdout).RootElement.GetProperty("status").GetString());
        Assert.Equal("ServiceError", Error(stdout).GetProperty("code").GetString());
    }

    [Fact]
    public async Task LoginEndsInTheRefusedRegistration()
    {
        var (exitCode, stdout, _) = await RunAsync("login", "person@example.com", "--json");

        Assert.Equal(6, exitCode);
        Assert.Equal("Valbera's licence service answered REJECTED (401).", Error(stdout).GetProperty("message").GetString());
    }

    [Fact]
    public async Task VersionAnswersWithTheCachedAccountAndNoService()
    {
        StoreActivation("person@example.com", "Free");
        // The server is stopped first, so any request would fail. A success therefore shows that
        // version answered from the stored activation alone.
        await _server.StopAsync();

        var (exitCode, stdout, _) = await RunAsync("version", "--json");

        Assert.Equal(0, exitCode);
        var document = JsonDocument.Parse(stdout).RootElement;
        Assert.Equal(CoreUtils.GetApplicationVersion()!.ToString(), document.GetProperty("version").GetString());
        Assert.Equal("person@example.com", document.GetProperty("account").GetProperty("email").GetString());
        // The stored product is Free, and the account reports allowCli false for it.
        Assert.False(document.GetProperty("account").GetProperty("allowCli").GetBoolean());
    }

    [Fact]
    public async Task PurchaseWaitEndsAtItsTimeoutWhileEveryCheckIsRefused()
    {
        // Behind the refused registration: the wait of 'upgrade --wait' on its own, with a stored activation
        // that the stand-in refuses at each check.
        StoreActivation();
        var core = new CliHost(_ => null).Core(null);
        // Polling every 50 ms within the 300 ms timeout below gives about six checks, each of them
        // refused.
        var services = new PlanServices { Activations = core.ActivationService, Account = core.LicenseService, PollInterval = TimeSpan.FromMilliseconds(50) };
        var timedOut = new CliError { Code = CliErrorCode.Timeout, Message = "No purchase arrived." };

        // CliPlan.HasPaidPlan is the condition waited for. The wait ends in the timeout error
        // because no check succeeds.
        var e = await Assert.ThrowsAsync<CliErrorException>(() => services.WaitAsync(CliPlan.HasPaidPlan, TimeSpan.FromMilliseconds(300), timedOut, default));

        // Assert.Same checks that the very CliError instance handed in is the one thrown, and that
        // its exit code is 7.
        Assert.Same(timedOut, e.Error);
        Assert.Equal(7, e.Error.ExitCode);
        // The refused checks leave no current activation behind.
        Assert.Null(core.ActivationService.Current);
    }
}
