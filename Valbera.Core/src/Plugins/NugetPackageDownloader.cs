using Valbera.Integration;

namespace Valbera.Core.Plugins;

/// <summary>
/// Fetches a plugin package from the plugin feed (ServiceEndpoints.NugetUrl, NuGet's
/// "{feed}/package/{id}/{version}" route) into the plugins folder.
/// </summary>
public class NugetPackageDownloader(IHttpClientFactory httpClientFactory)
{
    /// <summary>
    /// Downloads the package unless a sound copy is stored already; true when one was written.
    /// </summary>
    public async Task<bool> EnsurePackageAsync(string packageId, string version, IProgress<int> progress, CancellationToken ct)
    {
        var target = Path.Combine(NugetPackagePluginLoader.PluginsPath, $"{packageId}.{version}.nupkg");
        if (File.Exists(target) && !NugetPackagePluginLoader.IsCorrupted(target))
            return false;

        var url = $"{ServiceEndpoints.NugetUrl.TrimEnd('/')}/package/{Uri.EscapeDataString(packageId)}/{Uri.EscapeDataString(version)}";
        using var response = await httpClientFactory.CreateDefault().GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Written beside the target first, so a broken download never stands as the package.
        var partial = target + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            var length = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var file = File.Create(partial))
            {
                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    written += read;
                    if (length > 0)
                        progress?.Report((int)(written * 100 / length.Value));
                }
            }

            if (NugetPackagePluginLoader.IsCorrupted(partial))
                throw new InvalidDataException($"The plugin feed sent a broken package for {packageId} {version}.");

            File.Move(partial, target, true);
            progress?.Report(100);
            return true;
        }
        finally
        {
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }
}
