/*
 * Resolves services first from a fixed list of type/object pairs given at construction, and falls
 * back to the wrapped provider when no pair matches.
 */
using System;
using System.Linq;

namespace Valbera.Core;

public class ExtendedServiceProvider : IServiceProvider
{
    private readonly IServiceProvider _serviceProvider;
    private readonly (Type, object)?[] _services;

    public ExtendedServiceProvider(IServiceProvider serviceProvider, params (Type, object)?[] services)
    {
        _serviceProvider = serviceProvider;
        _services = services;
    }
    public object? GetService(Type serviceType)
    {
        // Check first to see if we have module services.
        var item = _services?.FirstOrDefault(e => e.HasValue && e.Value.Item1 == serviceType);
        var service = item?.Item2;
        // Only the first pair with a matching type is used, and a null object there counts as
        // absent, so the wrapped provider is asked instead.
        if (service == null)
        {
            // or take from global service.
            service = _serviceProvider.GetService(serviceType);
        }
        return service;
    }
}
