// Stand-in for the plugin feed (NuGet's "package/{id}/{version}" route under ServiceEndpoints.NugetUrl) and the
// CDN (ServiceEndpoints.CdnUrl); it is not the real feed. The feed serves the stand-in plugin (stubs/Plugin) as a
// .nupkg packed when first asked for: manifest.xml at the root (from manifests/), lib/net10.0/{id}.dll. The CDN
// serves the files under the server's cdn/ folder, at the path a plugin's resource names on the CDN host.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Xml.Linq;

namespace StandInServer;

public static class PluginFeedRoutes
{
    private const string Framework = "net10.0";

    private static readonly ConcurrentDictionary<string, byte[]> Packages = new(StringComparer.OrdinalIgnoreCase);

    public static void MapPluginFeedRoutes(this IEndpointRouteBuilder app)
    {
        app.MapGet("package/{id}/{version}", (string id, string version) =>
            Package(id, version) is { } package
                ? Results.File(package, "application/octet-stream", $"{id}.{version}.nupkg")
                : Results.NotFound($"The plugin feed stand-in has no package {id} {version}."));
    }

    public static void MapCdnRoutes(this IEndpointRouteBuilder app)
    {
        app.MapGet("{**path}", (string path, IWebHostEnvironment environment) =>
        {
            var root = Path.GetFullPath(Path.Combine(environment.ContentRootPath, "cdn"));
            var file = Path.GetFullPath(Path.Combine(root, path ?? ""));
            return file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file)
                ? Results.File(file, "application/octet-stream")
                : Results.NotFound();
        });
    }

    /// <summary>
    /// The package of a plugin whose manifest and assembly this server holds, in the manifest's version.
    /// </summary>
    private static byte[] Package(string id, string version)
    {
        var assembly = typeof(PluginFeedRoutes).Assembly;
        using var manifestStream = assembly.GetManifestResourceStream($"feed/{id}.xml");
        using var dllStream = assembly.GetManifestResourceStream($"feed/{id}.dll");
        if (manifestStream == null || dllStream == null)
            return null;

        var manifest = XElement.Load(manifestStream);
        if (manifest.Attribute("Version")?.Value != version)
            return null;

        return Packages.GetOrAdd($"{id}/{version}", _ =>
        {
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                using (var entry = zip.CreateEntry("manifest.xml").Open())
                    manifest.Save(entry);
                using (var entry = zip.CreateEntry($"lib/{Framework}/{id}.dll").Open())
                    dllStream.CopyTo(entry);
            }

            return memory.ToArray();
        });
    }
}
