/*
 * Checks that the router keeps a navigation stack whose segments form the full URL, pushing with
 * Navigate and popping with NavigateBack.
 */
using Valbera.Theme.ReactiveUi.Routing;

namespace Valbera.Theme.Tests;

public class RoutingTests
{
    private sealed class Screen : IRoutingScreen
    {
        public RoutedState Router { get; } = new();
    }

    private sealed class Page(IRoutingScreen hostScreen, string name) : IRoutingViewModel
    {
        public IRoutingScreen HostScreen { get; } = hostScreen;
        public string UrlPathSegment { get; } = name;
    }

    [Fact]
    public void NavigatesForwardAndBack()
    {
        var screen = new Screen();
        var router = screen.Router;
        string? url = null;
        // The subscription writes each emitted URL into url and is disposed when the test ends;
        // the asserts read the latest value.
        using var _ = router.GetFullUrlObservable().Subscribe(e => url = e);

        router.Navigate.Execute(new Page(screen, "start"));
        router.Navigate.Execute(new Page(screen, "editor"));
        Assert.Equal("start/editor", url);
        Assert.Equal("editor", router.Current!.UrlPathSegment);

        router.NavigateBack.Execute();
        Assert.Equal("start", url);
        Assert.Equal("start", router.Current!.UrlPathSegment);
    }
}
