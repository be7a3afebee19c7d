/*
 * Sends the search text and the requested file types to a remote search service and turns each
 * returned command into a search result that highlights the original query. A non-success HTTP
 * status throws before the body is read. An empty results array gives the shared empty result set
 * rather than a zero-length array.
 */
using Valbera.Core.Plugins;
using Valbera.Integration;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using System.Web;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valbera.Core.Search;

public class CloudSearchEngine : AbstractSearchEngine
{
	private readonly IHttpClientFactory _httpClientFactory;

	public CloudSearchEngine(IHttpClientFactory httpClientFactory)
	{
		_httpClientFactory = httpClientFactory;
	}

	internal override async Task<SearchResults> _Search(string searchString, string[] fileTypesOrdered, CancellationToken ct)
	{
		var fileTypes = CloudPluginManager.FileTypesQuery(fileTypesOrdered);

		var client = _httpClientFactory.CreateDefault();
		// Only the search text is URL-encoded here; the file-type query string goes into the URL
		// exactly as it was produced.
		var url = new Uri($"{ServiceEndpoints.SearchUrl.TrimEnd('/')}/v1/commands/search?fileTypes={fileTypes}&searchText={HttpUtility.UrlEncode(searchString)}");

		var result = await client.GetAsync(url, ct);
		result.EnsureSuccessStatusCode();

		var content = await result.Content.ReadAsStringAsync(ct);
		var body = JsonDocument.Parse(content);
		var resultsArray = new List<SearchResult>();
		foreach(var entry in body.RootElement.GetProperty("results").EnumerateArray())
		{
			var searchResult = new SearchResult();
			searchResult.DisplayString = entry.GetProperty("command").GetString();
			searchResult.HighlightString = searchString;
			resultsArray.Add(searchResult);
		}

		return resultsArray.Count > 0 ? new SearchResults(resultsArray.ToArray(), searchString) : SearchResults.Empty(searchString);

	}
}
