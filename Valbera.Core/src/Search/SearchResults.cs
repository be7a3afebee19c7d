/*
 * Holds search results. Empty gives no items, and Failed gives no items plus an error text;
 * SearchString records the query the items belong to.
 */
using System;

namespace Valbera.Core.Search;

public class SearchResults
{
    public SearchResults(SearchResult[] items, string searchString)
    {
        Items = items;
        SearchString = searchString;
    }

    public static SearchResults Empty(string searchText = null) => new(Array.Empty<SearchResult>(), searchText);

    public static SearchResults Failed(string searchText, string searchError) =>
        new(Array.Empty<SearchResult>(), searchText)
        {
            SearchError = searchError
        };

    /// <summary>
    /// A Failed result also counts as empty, since only the item count is checked.
    /// </summary>
    public bool IsEmpty() => Items.Length == 0;

    public string SearchString { get; set; }

    public string SearchError { get; set; }

    public SearchResult[] Items { get; set; }
}

public class SearchResult
{
    public string DisplayString { get; set; }

    public string HighlightString { get; set; }
}
