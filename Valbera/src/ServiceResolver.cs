using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Splat;

namespace Valbera;

public static class ServiceResolver
{
    /// <summary>
    /// Replaces the global Splat locator, so this must run before any service is registered or
    /// resolved.
    /// </summary>
    public static void Install()
    {
        var resolver = new ModernDependencyResolver();
        // Splat's own services (its log manager among them) come with the resolver.
        resolver.InitializeSplat();
        Locator.SetLocator(resolver);
    }
}
