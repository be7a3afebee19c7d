using System.Xml.Linq;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Recipes;
using Valbera.Core.Search;

namespace Valbera.Core.Plugins;

/// <summary>
/// Skills from this machine only: the plugin packages stored in the plugins folder (all of them,
/// or those of one plugin, the CLI's --load), or a blueprint file (--blueprint) holding plugin
/// manifests.
/// </summary>
public class LocalPluginManager : AbstractPluginManager
{
    private readonly string _localPluginName;
    private readonly string _blueprintPath;
    private List<(XElement Plugin, string Version, IManifestIncludeResolver Includes)> _plugins;
    private string _xmlBody;

    public LocalPluginManager(Action<string, Exception> exceptionHandler, string localPluginName, string blueprintPath) : base(exceptionHandler)
    {
        _localPluginName = localPluginName;
        _blueprintPath = blueprintPath;
    }

    public override AbstractSearchEngine SearchEngine
    {
        get
        {
            var blueprint = BuildBlueprint(null, []);
            return new LocalSearchEngine(blueprint.Manifests.ToDictionary(e => e.FullId, e => e));
        }
    }

    public override Task InitAsync()
    {
        Load();
        return Task.CompletedTask;
    }

    public override Task<Blueprint> GetBlueprintAsync(Recipe recipe, string[] fileTypeIds, Guid? activationId, string language = "en",
        bool forceCloud = false, bool isCli = false, CancellationToken cancellationToken = default)
    {
        fileTypeIds ??= [];
        var blueprint = BuildBlueprint(recipe, fileTypeIds);
        AddAlternatives(blueprint, recipe, fileTypeIds);
        return Task.FromResult(blueprint);
    }

    private Blueprint BuildBlueprint(Recipe recipe, string[] fileTypeIds)
    {
        Load();
        var blueprint = new Blueprint(recipe, fileTypeIds, _xmlBody);
        foreach (var (plugin, version, includes) in _plugins)
            AddPlugin(blueprint, plugin, version, includes);

        return blueprint;
    }

    /// <summary>
    /// Reads the plugin documents once: the blueprint file's Plugin elements (or the file itself
    /// when it is one Plugin), or the manifest.xml of the newest stored package of each plugin.
    /// </summary>
    private void Load()
    {
        if (_plugins != null)
            return;

        var plugins = new List<(XElement, string, IManifestIncludeResolver)>();
        if (_blueprintPath != null)
        {
            _xmlBody = File.ReadAllText(_blueprintPath);
            var root = XElement.Parse(_xmlBody);
            plugins.AddRange((root.Name.LocalName == "Plugin" ? [root] : root.Elements("Plugin"))
                .Select(e => (e, (string)null, (IManifestIncludeResolver)null)));
        }

        if (_localPluginName != null || _blueprintPath == null)
        {
            foreach (var nugetPath in NugetPackagePluginLoader.GetPluginPaths(_localPluginName)
                         .GroupBy(e => NugetPackagePluginLoader.ParsePackageFileName(Path.GetFileName(e))!.Value.Id, StringComparer.OrdinalIgnoreCase)
                         .Select(e => e.First()))
            {
                var (id, _) = NugetPackagePluginLoader.ParsePackageFileName(Path.GetFileName(nugetPath))!.Value;
                try
                {
                    var manifest = NugetPackagePluginLoader.ReadFileFromNuget(nugetPath, NugetPackagePluginLoader.ManifestFileName)
                                   ?? throw new InvalidDataException($"{nugetPath} has no {NugetPackagePluginLoader.ManifestFileName}.");
                    // "*": the stored package is used as it is, never downloaded.
                    plugins.Add((XElement.Parse(manifest), "*", new ManifestIncludeResolver(nugetPath, id)));
                }
                catch (Exception e)
                {
                    ExceptionHandler?.Invoke(id, e);
                }
            }
        }

        _plugins = plugins;
    }
}
