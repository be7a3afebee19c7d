using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using StandInServer;
using Valbera.Core;
using Valbera.Core.Settings;
using Valbera.Core.Storage.Models;

namespace Valbera.Agents.Tests;

/// <summary>
/// UpdateService against the release feed stand-in on a free loopback port.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// In-memory settings; Save does nothing, so no test writes real settings.
    /// </summary>
    private sealed class Settings : ISettingsService
    {
        public ClientSettings Current { get; } = new();
        public void Save() { }
    }

    private static async Task<(WebApplication Server, UpdateService Updates)> StartAsync(string version, IReadOnlyList<string> keys = null)
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 gets a free port; app.Urls shows the real address only after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapGroup("release").MapReleaseRoutes(version);
        await app.StartAsync();
        // This must be set after the server has started, because the URL carries the assigned
        // port.
        ServiceEndpoints.ReleaseUrl = app.Urls.First() + "/release";
        var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var updates = keys == null
            ? new UpdateService(new Settings(), factory) { IsManaged = false }
            : new UpdateService(new Settings(), factory) { IsManaged = false, ReleaseKeys = keys };
        return (app, updates);
    }

    [Fact]
    public async Task A_newer_release_signed_with_a_trusted_key_is_downloaded()
    {
        var (server, updates) = await StartAsync("98.0.0.1", [ReleaseRoutes.PublicKey]);
        await using var _ = server;

        var latest = await updates.GetLatestVersion();
        Assert.Equal(new Version(98, 0, 0, 1), latest.Version);
        var path = await updates.DownloadUpdate(latest, new Progress<int>());
        try
        {
            Assert.Equal(ReleaseRoutes.Installer(Path.GetFileName(path), "98.0.0.1"), File.ReadAllBytes(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Update_refuses_a_newer_release_whose_signature_fails_and_leaves_nothing()
    {
        // The CLI trusts only the shipped key: the stand-in's signature does not verify with it.
        var (server, _) = await StartAsync("98.0.0.2");
        await using var _s = server;

        var (exit, stdout, _) = await Lordaza.RunAsync("update", "--json");

        Assert.Equal(1, exit);
        using var document = JsonDocument.Parse(stdout);
        Assert.Equal("error", document.RootElement.GetProperty("status").GetString());
        Assert.Contains("not signed", document.RootElement.GetProperty("error").GetProperty("message").GetString());
        // No installer for the refused version may be left in the temp folder.
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "Valbera-98.0.0.2-*"));
    }

    [Fact]
    public async Task Update_with_no_newer_release_says_so()
    {
        // The feed offers exactly the running version, so nothing is newer.
        var (server, _) = await StartAsync(CoreUtils.GetApplicationVersion().ToString());
        await using var _s = server;

        var (exit, stdout, _) = await Lordaza.RunAsync("update", "--json");

        Assert.Equal(0, exit);
        using var document = JsonDocument.Parse(stdout);
        Assert.False(document.RootElement.GetProperty("installed").GetBoolean());
        Assert.False(document.RootElement.TryGetProperty("updateAvailable", out _));
        Assert.Equal("The latest version of Valbera is already installed on this machine.", document.RootElement.GetProperty("message").GetString());
    }
}
