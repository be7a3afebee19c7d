using System.Collections.Concurrent;
using System.Threading;

namespace Valbera.Core.Search;

/// <summary>
/// Searches skills by typed text for a set of input file types. Results are cached per text and
/// file types, whose order does not matter.
/// </summary>
public abstract class AbstractSearchEngine
{
	private readonly ConcurrentDictionary<string, SearchResults> _cache = new();

	internal abstract Task<SearchResults> _Search(string searchString, string[] fileTypesOrdered, CancellationToken ct);

	public async Task<SearchResults> GetSearchResults(string searchString, string[] fileTypeIds, CancellationToken ct)
	{
		var fileTypesOrdered = _Order(fileTypeIds);
		var key = _CacheKey(searchString, fileTypesOrdered);
		if (_cache.TryGetValue(key, out var cached))
		{
			return cached;
		}

		var results = await _Search(searchString, fileTypesOrdered, ct);
		if (results != null)
		{
			_cache[key] = results;
		}

		return results;
	}

	public bool TryGetFromCache(string searchString, string[] fileTypeIds, out SearchResults results)
	{
		return _cache.TryGetValue(_CacheKey(searchString, _Order(fileTypeIds)), out results);
	}

	private static string[] _Order(string[] fileTypeIds)
		=> (fileTypeIds ?? []).Distinct().OrderBy(e => e, StringComparer.Ordinal).ToArray();

	private static string _CacheKey(string searchString, string[] fileTypesOrdered)
		=> searchString + "|" + string.Join(";", fileTypesOrdered);
}
