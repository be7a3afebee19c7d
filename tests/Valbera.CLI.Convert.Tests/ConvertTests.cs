using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using StandInServer;
using Valbera.CLI;
using Valbera.Core;

namespace Valbera.CLI.Convert.Tests;

/// <summary>
/// lordaza's convert (the root command) against the stand-in server, in-process on a free loopback port: from
/// Program.RunAsync it ends in the licence service's refusal; the conversion behind the checks starts by the
/// test's own call past them.
/// </summary>
public class ConvertTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "valbera-convert-" + Guid.NewGuid().ToString("N"));
    private WebApplication _server;

    private string Output => Path.Combine(_folder, "out");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        _server.MapGroup("license").MapLicenseRoutes();
        await _server.StartAsync();

        var url = _server.Urls.First();
        ServiceEndpoints.LicenseUrl = url + "/license/";
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    private string InputFile(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task ConvertFromMainEndsInTheLicenceRefusal()
    {
        var a = InputFile("a.txt", "first");
        var b = InputFile("b.txt", "second");
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        CliConsole.Out = stdout;
        CliConsole.Error = stderr;
        int exitCode;
        try
        {
            exitCode = await Program.RunAsync(["-i", a, b, "-c", "upper case", "-o", Output, "--json"], new CliHost(_ => null));
        }
        finally
        {
            CliConsole.Out = null;
            CliConsole.Error = null;
            CliConsole.Json = false;
        }

        // The licence stand-in refuses the anonymous registration that the activation asks for.
        Assert.Equal(6, exitCode);
        using var document = JsonDocument.Parse(stdout.ToString());
        Assert.Equal("error", document.RootElement.GetProperty("status").GetString());
        var error = document.RootElement.GetProperty("error");
        Assert.Equal("ServiceError", error.GetProperty("code").GetString());
        Assert.Equal("Valbera's licence service answered REJECTED (401).", error.GetProperty("message").GetString());
        Assert.Equal("lordaza doctor", error.GetProperty("next").GetString());
        Assert.False(Directory.Exists(Output));
    }
}
