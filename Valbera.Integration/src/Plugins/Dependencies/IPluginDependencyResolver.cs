namespace Valbera.Integration.Plugins.Dependencies;

/// <summary>
/// Resolves the value of a plugin dependency (font, skill, ...) to a local file
/// path or URL that can be loaded / executed directly.
/// </summary>
public interface IPluginDependencyResolver
{
    /// <summary>
    /// Resolve a dependency, downloading it if needed, reporting overall progress (a percentage).
    /// </summary>
    Task<ResolvedDependency> Resolve(IPluginDependency dependency, IProgress<int> progress, CancellationToken ct);
}
