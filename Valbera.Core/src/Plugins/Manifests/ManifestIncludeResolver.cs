namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// Implements IManifestIncludeResolver
/// </summary>
public class ManifestIncludeResolver : IManifestIncludeResolver
{
    private readonly string _nugetPath;
    private readonly string _pluginId;


    /// <summary>
    /// ManifestIncludeResolver constructor
    /// </summary>
    /// <param name="nugetPath">Absolute path to nuget package.</param>
    /// <param name="pluginId"></param>
    public ManifestIncludeResolver(string nugetPath, string pluginId)
    {
        _nugetPath = nugetPath;
        _pluginId = pluginId;
    }

    /// <summary>
    /// Resolve includes, which means they have been merged into main manifest.  We want
    /// to include these so that skills like AI know about external resources.
    /// </summary>
    public string[] Resolve(string filter)
    {
        // Returns file contents, not names, for each archive entry that matches the filter.
        return NugetPackagePluginLoader
            .GetFileNamesFromNugetArchive(_nugetPath, filter, _pluginId)
            .Select(e => NugetPackagePluginLoader.ReadFileFromNuget(_nugetPath, e))
            .ToArray();
    }
}
