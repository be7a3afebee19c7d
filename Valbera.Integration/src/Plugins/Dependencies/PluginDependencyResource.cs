/*
 * Describes one dependency resource: the URI to fetch it from, its target platform and
 * architecture, its version and its entry point path segments.
 */
using System.Runtime.InteropServices;

namespace Valbera.Integration.Plugins.Dependencies;

public class PluginDependencyResource
{
    public string? Version { get ; init;}
    
    public OSPlatform? OsPlatform { get; init; }
    public Architecture? Architecture { get; init; }
    public Uri Uri { get; init; }
    public string[] EntrypointPathSegments { get; init; }
}
