namespace Valbera.Integration.Plugins.Dependencies;

public interface IPluginDependency
{
    string Name { get; }

    /// <summary>
    /// Resolves to "default" unless the implementing type overrides it.
    /// </summary>
    string Version => "default";

    [Obsolete]
    bool IsDynamicLibrary { get; }


    /// <summary>
    /// All relevant resources that must be downloaded to the system for this dependency to be valid
    /// </summary>
    List<PluginDependencyResource> Resources { get; }
}
