using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Valbera.Core.Utils;

namespace Valbera.Core.Search;

/// <summary>
/// Turns typed text into a throttled stream of searches and publishes only the results of the
/// newest query on Results.
/// </summary>
public class SearchHelper
{
    private readonly AbstractSearchEngine _searchEngine;

    private readonly ISubject<SearchRequest> _searchSubject = new Subject<SearchRequest>();
    private readonly ISubject<SearchResults> _resultsSubject = new Subject<SearchResults>();

    public IObservable<SearchResults> Results => _resultsSubject;

    // Debouncing can create these race conditions where results of an old search
    // pops up after the search is aborted so we also keep a reference to the current
    // search and abort it before we output the results.
    // We also abort the search request _before_ we start a new request not while typing to prevent
    // situations where we are typing fast and we show search results older then the keystrocke.
    private string _lastSearch = string.Empty;

    public SearchHelper(AbstractSearchEngine searchEngine, IScheduler scheduler)
    {
        // Text starting with '@' fires at once, two or more characters wait 400 ms, and shorter
        // text waits a full second.
        static TimeSpan DelayStrategy(SearchRequest e)
        {
            return e.SearchText?.StartsWith('@') == true ? TimeSpan.FromMilliseconds(0) :
                e.SearchText?.Length >= 2 ? TimeSpan.FromMilliseconds(400) :
                TimeSpan.FromMilliseconds(1000);
        }

        _searchEngine = searchEngine;

        // Switch drops an in-flight search as soon as a newer request arrives, and the Where
        // filter removes the nulls that SearchAsync returns for superseded requests.
        _searchSubject
            .ThrottleWithVariableDelay(DelayStrategy)
            .SubscribeOn(scheduler)
            .Select(request =>
                Observable.DeferAsync(async token => Observable.Return(
                        await SearchAsync(request, token))))
                        .Switch()
            .Where(e => e != null)
            .Subscribe(PassResults);
    }

    private void PassResults(SearchResults searchResults)
    {
        _resultsSubject.OnNext(searchResults);
    }

    async Task<SearchResults> SearchAsync(SearchRequest request, CancellationToken token)
    {
        // A request whose text no longer matches _lastSearch was overtaken by Abort or a later
        // Push, so it yields null and is filtered out.
        if (request.SearchText != _lastSearch)
            return null;

        // Text starting with '@' never reaches the engine and always produces an empty result.
        if (request.SearchText.StartsWith('@'))
            return SearchResults.Empty();

        return await _searchEngine.GetSearchResults(request.SearchText, request.InputFileTypeIds, token);
    }

    public void Abort()
    {
        // A fresh GUID cannot equal any typed text, so every pending request fails the _lastSearch
        // check.
        _lastSearch = Guid.NewGuid().ToString();
    }
    
    public void Push(string searchText, string[] inputFileTypeIds)
    {
        // Blank input clears the results at once instead of going through the throttle.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            Abort();
            _resultsSubject.OnNext(SearchResults.Empty());
            return;
        }

        // A cache hit is published synchronously, and Abort keeps a slower pending search from
        // overwriting it afterwards.
        if (_searchEngine.TryGetFromCache(searchText, inputFileTypeIds, out var results))
        {
            Abort();
            _resultsSubject.OnNext(results);
            return;
        }

        // This must be set before OnNext so the throttled request still matches when SearchAsync
        // runs.
        _lastSearch = searchText;
        _searchSubject.OnNext(new SearchRequest(searchText, inputFileTypeIds));
    }

    private record struct SearchRequest(string SearchText, string[] InputFileTypeIds);
}
