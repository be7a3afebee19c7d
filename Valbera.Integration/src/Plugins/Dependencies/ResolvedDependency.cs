/*
 * Records the folder where a dependency resource was placed and, when the resource lists entry
 * point segments, the full entry point path.
 */
namespace Valbera.Integration.Plugins.Dependencies;

public class ResolvedDependency
{
    public ResolvedDependency(PluginDependencyResource dependencyResource, string absoluteFolderPath)
    {
        AbsoluteFolderPath = absoluteFolderPath;

        if (dependencyResource?.EntrypointPathSegments is not null)
        {
            // The folder path comes first, so folder /deps/x with segments bin and tool gives
            // /deps/x/bin/tool. With no segments or a null resource, AbsoluteEntryPointPath stays
            // null.
            var path = new[]
                {
                    absoluteFolderPath
                }
                .Concat(dependencyResource.EntrypointPathSegments)
                .ToArray();

            AbsoluteEntryPointPath = Path.Combine(path);
        }
    }

    public string AbsoluteFolderPath { get; init; }
    public string AbsoluteEntryPointPath { get; init; }
}
