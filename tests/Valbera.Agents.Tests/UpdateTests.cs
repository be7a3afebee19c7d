using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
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
    private sealed class Settings : ISettingsService
    {
        public ClientSettings Current { get; } = new();
        public void Save() { }
    }

    private static async Task<(WebApplication Server, UpdateService Updates)> StartAsync(string version, IReadOnlyList<string> keys = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapGroup("release").MapReleaseRoutes(version);
        await app.StartAsync();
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
    public async Task A_release_whose_signature_fails_is_refused_and_nothing_is_left()
    {
        // The shipped key: the stand-in's signature does not verify with it.
        var (server, updates) = await StartAsync("98.0.0.2");
        await using var _ = server;

        var latest = await updates.GetLatestVersion();
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadUpdate(latest, new Progress<int>()));

        Assert.Contains("not signed", e.Message);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), latest.Url.Split('/').Last())));
    }

    [Fact]
    public async Task The_same_version_offers_no_update()
    {
        var (server, updates) = await StartAsync(CoreUtils.GetApplicationVersion().ToString());
        await using var _ = server;

        var (shouldUpdate, latest) = await updates.ShouldUpdate();

        Assert.False(shouldUpdate);
        Assert.Equal(EnmMajorPartUpdated.LessOrEqual, latest.GetMajorPartUpdated());
    }
}
