/*
 * Drives the search control through a headless window with real keyboard input and checks which
 * values reach its two commands. Each test builds the control, shows it in a window, focuses the
 * inner text box and types. It then pumps the dispatcher so queued input and bindings settle
 * before asserting. The first test plays the view model's part by filling the suggestion list
 * after the refresh command fires. The second presses Enter with no suggestion chosen.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valbera.Theme.Controls.SearchControl;

namespace Valbera.Theme.Controls.Tests;

public class SearchControlTests
{
    /// <summary>
    /// Command that always allows execution and records every parameter in call order, so the tests
    /// can read what the control sent.
    /// </summary>
    private sealed class Recorder : ICommand
    {
        public List<object?> Calls { get; } = new();
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => Calls.Add(parameter);
    }

    [AvaloniaFact]
    public void Typing_raises_the_search_and_the_given_suggestions_are_offered_and_chosen()
    {
        var suggestions = new ObservableCollection<string>();
        var refresh = new Recorder();
        var complete = new Recorder();
        // The view model answers each search by filling the suggestions.
        var search = new SearchControl.SearchControl
        {
            ItemsSource = suggestions,
            SearchRefreshCommand = refresh,
            SearchCompleteCommand = complete,
            AutoClear = true
        };
        var window = new Window { Content = search };
        window.Show();
        var box = search.GetVisualDescendants().OfType<TextBox>().Single();
        box.Focus();

        window.KeyTextInput("pdf");
        // Flushes queued dispatcher work so the typed text reaches SearchString and the refresh
        // command before the asserts run.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("pdf", search.SearchString);
        Assert.Equal("pdf", refresh.Calls.Last());
        // While the suggestion list is still empty, the popup is expected to stay closed.
        Assert.False(search.IsSuggestionsOpen);

        suggestions.Add("convert to pdf");
        suggestions.Add("compress pdf");
        Dispatcher.UIThread.RunJobs();
        Assert.True(search.IsSuggestionsOpen);

        // ArrowDown moves to the first suggestion, so Enter should complete with "convert to pdf"
        // as a command result rather than as a search.
        window.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        var result = Assert.IsType<SearchResult>(Assert.Single(complete.Calls));
        Assert.Equal(SearchResultKind.Command, result.ResultKind);
        Assert.Equal("convert to pdf", result.GetResultAs<string>());
        // AutoClear is set, so the text is expected to be cleared once the search completes.
        Assert.Null(search.SearchString);
    }

    [AvaloniaFact]
    public void Enter_without_a_chosen_suggestion_searches_for_the_typed_text()
    {
        var complete = new Recorder();
        var search = new SearchControl.SearchControl { SearchCompleteCommand = complete };
        var window = new Window { Content = search };
        window.Show();
        search.GetVisualDescendants().OfType<TextBox>().Single().Focus();

        window.KeyTextInput("blur photo");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        var result = Assert.IsType<SearchResult>(Assert.Single(complete.Calls));
        Assert.Equal(SearchResultKind.Search, result.ResultKind);
        Assert.Equal("blur photo", result.GetResultAs<string>());
    }
}
