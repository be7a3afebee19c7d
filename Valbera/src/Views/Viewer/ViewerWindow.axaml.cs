/*
 * Hosts a single reusable viewer window that pages through a list of items and shows each one's
 * web address in an embedded browser surface. The static Show entry point either creates the
 * window with a freshly loaded view model or reloads the open one. The window's Closed handler
 * disposes the view model and clears the shared instance. Key presses and filmstrip selection go
 * through MoveTo, while the window reacts to the view model's Index and WebUrl. The browser
 * control is built on the first non-null address and kept to the item's own address.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Valbera.ViewModels.Viewer;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Splat;

namespace Valbera.Views.Viewer;

// The standalone viewer window. One instance only: showing it again while open retargets
// the open window to the new items.
public partial class ViewerWindow : ReactiveWindow<ViewerViewModel>
{
    /// <summary>
    /// Shared across all calls to Show; it is set while a viewer is open and reset by the Closed
    /// handler registered in Show.
    /// </summary>
    static ViewerWindow? _open;

    public ViewerWindow()
    {
        InitializeComponent();
        // Registered for the tunnel phase so arrow, Home, End and Escape reach the viewer before
        // child controls such as the filmstrip or web view consume them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        // Selecting a filmstrip item moves the viewer to it.
        Filmstrip.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared, so that case is skipped.
            if (ViewModel is not null && Filmstrip.SelectedIndex >= 0)
                ViewModel.MoveTo(Filmstrip.SelectedIndex);
        };

        // The filmstrip host gets bottom padding only while the strip overflows.
        Filmstrip.LayoutUpdated += (_, _) =>
            {
                // The half-pixel slack keeps layout rounding from toggling the padding; an extent
                // of 800.3 against a viewport of 800 counts as not overflowing.
                var overflow = Filmstrip.Scroll is { } s && s.Extent.Width > s.Viewport.Width + 0.5;
                var want = new Thickness(12, 0, 12, overflow ? 8 : 0);
                // Assigning only on change avoids setting padding on every layout pass, which
                // would itself schedule more layout.
                if (FilmstripHost.Padding != want) FilmstripHost.Padding = want;
            };

        this.WhenActivated(disposables =>
        {
            // These subscriptions last only while the window is activated and are disposed with
            // it.
            ViewModel!.CloseCommand.Subscribe(_ => Close()).DisposeWith(disposables);
            ViewModel.WhenAnyValue(v => v.WebUrl).Subscribe(ShowUrl).DisposeWith(disposables);
            ViewModel.WhenAnyValue(v => v.Index).Subscribe(i =>
            {
                if (i >= 0) Filmstrip.ScrollIntoView(i);
            }).DisposeWith(disposables);
        });
    }

    protected override Type StyleKeyOverride => typeof(ViewerWindow);

    // Open (or retarget the open viewer to) items at the start item. Returns null when
    // there is nothing to show.
    public static ViewerWindow? Show(Window? owner, IReadOnlyList<ViewerItemViewModel> items, string? start)
    {
        // Null or empty input leaves any open viewer untouched.
        if (items is null || items.Count == 0) return null;
        
        if (_open is null)
        {
            var vm = new ViewerViewModel();
            vm.Load(items, start);
            _open = new ViewerWindow { DataContext = vm };
            _open.Closed += (_, _) =>
            {
                _open?.ViewModel?.Dispose();
                _open = null;
            };
            if (owner is not null) _open.Show(owner);
            else _open.Show();
        }
        else
        {
            _open.ViewModel!.Load(items, start);
            // A minimized window is restored first so that Activate brings it into view.
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
        }
        return _open;
    }

    void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Any modifier, such as Ctrl+Left, lets the key pass through unhandled.
        if (ViewModel is null || e.KeyModifiers != KeyModifiers.None) return;
        switch (e.Key)
        {
            case Key.Left: ViewModel.MoveTo(ViewModel.Index - 1); break;
            case Key.Right: ViewModel.MoveTo(ViewModel.Index + 1); break;
            case Key.Home: ViewModel.MoveTo(0); break;
            case Key.End: ViewModel.MoveTo(ViewModel.Items.Count - 1); break;
            case Key.Escape: Close(); break;
            // Other keys return before e.Handled is set, so they keep routing normally.
            default: return;
        }
        e.Handled = true;
    }

    // The web surface is created on first use and kept for the window's life; navigations
    // to anything but the item's own URL are cancelled and new windows are suppressed.
    void ShowUrl(string? url)
    {
        if (url is null)
        {
            // Blanking rather than removing keeps the surface for reuse; if it was never created,
            // nothing happens.
            if (_webView is not null)
                _webView.Source = new Uri("about:blank");
            return;
        }
     
        try
        {
            EnsureWebView();
            _webView!.Source = new Uri(url);

            _webView?.Focus();
        }
        catch (Exception ex)
        {
            // Failures from creating the web view or parsing the address are logged and reported
            // through the view model instead of escaping the subscription.
            LogHost.Default.Warn(ex, "Viewer web view could not start", "ShowUrl");
            ViewModel?.ShowWebFailure();
        }
    }

    void EnsureWebView()
    {
        if (_webView is not null)
            return;

        _webView = new NativeWebView();
        _webView.EnvironmentRequested += OnEnvironmentRequested;
        _webView.NavigationStarted += OnNavigationStarted;

        _webView.NewWindowRequested += OnNewWindowRequested;

        WebHost.Children.Add(_webView);
    }

    static void OnEnvironmentRequested(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        e.EnableDevTools = false;
        // Only the Windows WebView2 backend gets a data folder under local application data and
        // private mode; on other backends only dev tools are turned off.
        if (e is Avalonia.Platform.WindowsWebView2EnvironmentRequestedEventArgs win)
        {
            win.UserDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Valbera",
                "Viewer");
            win.IsInPrivateModeEnabled = true;
        }
    }

    void OnNavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        var uri = e.Request;
        // about:blank is let through because ShowUrl itself navigates there to clear the page.
        if (uri == null || uri.ToString() == "about:blank") return;

        var isOwnUrl = ViewModel?.IsOwnUrl(uri) ?? false;
        if (!isOwnUrl)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Marking the request handled stops pop-ups from opening a window.
    /// </summary>
    void OnNewWindowRequested(object? sender, WebViewNewWindowRequestedEventArgs e) => e.Handled = true;

    NativeWebView? _webView;

    protected override void OnClosed(EventArgs e)
    {
        // Detaches the navigation handlers and removes the surface from its host before the base
        // close logic runs.
        if (_webView is not null)
        {
            _webView.NavigationStarted -= OnNavigationStarted;
            _webView.NewWindowRequested -= OnNewWindowRequested;
            WebHost.Children.Remove(_webView);
            _webView = null;
        }
        base.OnClosed(e);
    }
}
