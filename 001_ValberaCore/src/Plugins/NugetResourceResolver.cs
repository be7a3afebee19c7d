using Valbera.Integration;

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
}
