/*
 * Requests command recommendations over HTTP, with a cache keyed by the full request URL and a
 * back-off after network failure. A call builds the URL from the query and returns a cached result
 * for that exact URL first. While the back-off window is open, it throws without sending anything;
 * otherwise it fetches with the factory's short client. A transient error opens the window for
 * BackOffAfterFailure and is rethrown as NetworkException, and each successful response is cached
 * for the life of the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.Utils;
using Newtonsoft.Json;

namespace Valbera.Core.Recommendations;

/// <inheritdoc/>
public partial class CommandRecommendationsService : ICommandRecommendationsService
{
    public static readonly TimeSpan BackOffAfterFailure = TimeSpan.FromMinutes(1);

    private readonly string _serviceUrl;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Entries are never removed, so a given URL is requested at most once per successful fetch.
    /// </summary>
    private readonly ConcurrentDictionary<string, CommandRecommendations> _cache;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// DateTime.MinValue keeps the window closed until the first transient failure.
    /// </summary>
    private DateTime _offlineUntil = DateTime.MinValue;

    public CommandRecommendationsService(string serviceUrl, IHttpClientFactory httpClientFactory, Func<DateTime> utcNow = null)
    {
        _serviceUrl = StringUtils.CombineUri(serviceUrl, "recommendations/v2");

        _httpClientFactory = httpClientFactory;
        _cache = new ConcurrentDictionary<string, CommandRecommendations>();
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <inheritdoc/>
    public async Task<CommandRecommendations> GetCommandRecommendations(CommandRecommendationsService.CommandRecommendationsQuery query)
    {
        var requestUrl = _serviceUrl + query.ToQueryString();

        // The cache is checked before the back-off, so URLs that are already cached keep working
        // while the service is offline.
        if (_cache.TryGetValue(requestUrl, out var cached))
            return cached;

        if (_utcNow() < _offlineUntil)
            throw new NetworkException(null, NetworkErrors.HostOf(requestUrl));

        string result;
        try
        {
            var httpClient = _httpClientFactory.CreateShort();
            result = await httpClient.GetStringAsync(requestUrl);
        }
        catch (Exception ex) when (NetworkErrors.IsTransientNetworkError(ex))
        {
            // A failure at 12:00:00 makes calls for uncached URLs throw until 12:01:00. Errors
            // that are not transient propagate without opening the window.
            _offlineUntil = _utcNow() + BackOffAfterFailure;
            throw new NetworkException(ex, NetworkErrors.HostOf(requestUrl));
        }

        var commandRecommendations = JsonConvert.DeserializeObject<CommandRecommendations>(result);
        // If two calls fetch the same URL at the same time, TryAdd keeps the first result stored,
        // though each caller gets its own.
        _cache.TryAdd(requestUrl, commandRecommendations);

        return commandRecommendations;
    }
}
