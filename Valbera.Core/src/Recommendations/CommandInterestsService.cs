/*
 * Requests command interests by appending the query string to the base URL plus "interests/v1",
 * then fetching it with the factory's default client and deserializing the JSON body. Nothing is
 * cached, and there is no back-off.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Newtonsoft.Json;

namespace Valbera.Core.Recommendations;

public class CommandInterestsService : ICommandInterestsService
{
    private readonly string _serviceUrl;
    private readonly IHttpClientFactory _httpClientFactory;

    public CommandInterestsService(string serviceUrl, IHttpClientFactory httpClientFactoryFactory)
    {
        _serviceUrl = StringUtils.CombineUri(serviceUrl, "interests/v1");
        _httpClientFactory = httpClientFactoryFactory;
    }

    public async Task< CommandInterests> GetCommandInterests(CommandInterestsQuery query)
    {
        var requestUrl = _serviceUrl + query.ToQueryString();

        var httpClient = _httpClientFactory.CreateDefault();
        // A non-success status makes GetStringAsync throw HttpRequestException, which reaches the
        // caller unchanged.
        var result = await httpClient.GetStringAsync(requestUrl);

        return JsonConvert.DeserializeObject<CommandInterests>(result);
    }
}
