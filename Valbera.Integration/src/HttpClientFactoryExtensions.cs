/*
 * Registers three named HttpClient setups that differ only in timeout (Default 100 s, Short 5 s,
 * License 30 s) and adds a creator for each. GetHttpClientFactory adds them to the given service
 * collection, or to a new one when it is null, builds a provider and returns that provider's
 * factory. The Create methods work on any factory where these names are registered.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Valbera.Integration;

public static class HttpClientFactoryExtensions
{
    private const string Default = nameof(Default);
    private const string Short = nameof(Short);
    private const string License = nameof(License);

    public static IHttpClientFactory GetHttpClientFactory(this IServiceCollection? services)
    {
        // A new provider is built on every call, so each call returns a separate factory.
        var provider = (services ?? new ServiceCollection())
            .AddHttpClientFactory()
            .BuildServiceProvider();

        return provider.GetRequiredService<IHttpClientFactory>();
    }

    private static IServiceCollection AddHttpClientFactory(this IServiceCollection services)
    {
        services.AddHttpClient(Default, c =>
        {
            c.Timeout = TimeSpan.FromSeconds(100);
            Configure(c);
        });

        services.AddHttpClient(Short, c =>
        {
            c.Timeout = TimeSpan.FromSeconds(5);
            Configure(c);
        });

        services.AddHttpClient(License, c =>
        {
            c.Timeout = TimeSpan.FromSeconds(30);
            Configure(c);
        });

        return services;
    }

    public static HttpClient CreateDefault(this IHttpClientFactory factory) => factory.CreateClient(Default);
    public static HttpClient CreateShort(this IHttpClientFactory factory) => factory.CreateClient(Short);
    public static HttpClient CreateLicense(this IHttpClientFactory factory) => factory.CreateClient(License);

    internal static void Configure(HttpClient c)
    {
        c.DefaultRequestHeaders.Accept.Add(new("*/*"));
    }
}
