using System.IO.Compression;
using System.Runtime.InteropServices;
using Valbera.Integration;
using Valbera.Integration.Plugins.Dependencies;

namespace Valbera.Core.Plugins;

public class NugetResourceResolver : IResourceResolver
{
    private readonly string? _nugetPath;

    public NugetResourceResolver(string? nugetPath = null)
    {
        _nugetPath = nugetPath;
    }

    public byte[]? Resolve(string resourceName)
    {
        return NugetPackagePluginLoader.GetFileFromNugetArchive(_nugetPath, resourceName);
    }

    public Task<string?> ResolveToTempPath(string resourceName)
    {
        return NugetPackagePluginLoader.GetTempFilePathFromNugetArchive(_nugetPath, resourceName);
    }

    public Task<string> UnpackResource(string libraryName, string version, string zipPathx86, string zipPathx64)
    {
        return UnpackResource(libraryName, version, zipPathx86, zipPathx64, false);
    }

    /// <summary>
    /// Unpacks a zip the plugin package carries (the x64 one on a 64-bit process when there is
    /// one) into the resources folder, once per version, and returns that folder.
    /// </summary>
    public async Task<string> UnpackResource(string libraryName, string version, string zipPathx86, string zipPathx64 = null, bool isDll = false)
    {
        var zipPath = Environment.Is64BitProcess && zipPathx64 != null ? zipPathx64 : zipPathx86;
        var folder = Path.Combine(PluginDependencyResolver.RootFor(libraryName, PluginDependencyResolver.DebugResourcesPath()), version);
        var marker = Path.Combine(folder, ".installed");
        if (File.Exists(marker))
            return folder;

        var bytes = Resolve(zipPath) ?? throw new FileNotFoundException($"The plugin has no resource '{zipPath}'.");
        await Task.Run(() =>
        {
            Directory.CreateDirectory(folder);
            using var archive = new ZipArchive(new MemoryStream(bytes));
            archive.ExtractToDirectory(folder, true);
            File.WriteAllText(marker, version);
        });
        return folder;
    }

    /// <summary>
    /// Downloads a zip (the x64 one on a 64-bit process when there is one) through the dependency
    /// resolver and returns the folder it was unpacked in.
    /// </summary>
    public async Task<string> DownloadResource(string libraryName, string version, CancellationToken ct, IProgress<int> progress, Uri zipUrix86, Uri zipUrix64 = null, bool isDll = false)
    {
        var uri = Environment.Is64BitProcess && zipUrix64 != null ? zipUrix64 : zipUrix86;
        var resolver = new PluginDependencyResolver(ValberaServiceProvider.Current.HttpClientFactory);
        var resolved = await resolver.Resolve(new DownloadedResource(libraryName, version, uri), progress, ct);
        return resolved.AbsoluteFolderPath;
    }

    private sealed class DownloadedResource(string name, string version, Uri uri) : IPluginDependency
    {
        public string Name => name;

        public string Version => version;

        public bool IsDynamicLibrary => false;

        public List<PluginDependencyResource> Resources => [new PluginDependencyResource { Uri = uri }];
    }
}
