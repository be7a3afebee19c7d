namespace Valbera.Theme.Controls.SearchControl;

/// <summary>
/// What a search ended with: a suggestion the user chose (Command) or the text as typed (Search).
/// </summary>
public enum SearchResultKind
{
    Search,
    Command
}

public class SearchResult
{
    private readonly object? _result;

    public SearchResult(SearchResultKind resultKind, object? result)
    {
        ResultKind = resultKind;
        _result = result;
    }

    public SearchResultKind ResultKind { get; }

    public T GetResultAs<T>() => (T)_result!;
}

/// <summary>
/// When the search box takes the keyboard focus: never, once when it is shown, or whenever it is
/// shown and after each search.
/// </summary>
public enum AutoFocusMode
{
    Never,
    Once,
    Always
}
