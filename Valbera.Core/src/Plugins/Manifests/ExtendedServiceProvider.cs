namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// Adds serviceType, service to the service provider
/// </summary>
public class ExtendedServiceProvider : IServiceProvider
{
    private readonly IServiceProvider _serviceProvider;
    private readonly (Type, object)?[]? _services;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="serviceProvider"></param>
    /// <param name="services"></param>
    public ExtendedServiceProvider(IServiceProvider serviceProvider, params (Type, object)?[]? services)
    {
        _serviceProvider = serviceProvider;
        _services = services;
    }

    /// <summary>
    /// Get service
    /// </summary>
    /// <param name="serviceType"></param>
    /// <returns></returns>
    public object? GetService(Type serviceType)
    {
        // Local entries take precedence over the inner provider. A matching entry whose value is
        // null falls through to the inner provider.
        return _services?.FirstOrDefault(e => e is { } x && x.Item1 == serviceType)?.Item2 ??
               _serviceProvider.GetService(serviceType);
    }
}
