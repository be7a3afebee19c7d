/*
 * Holds the viewer's items and shows one at a time. Load replaces the list and picks the starting
 * item. MoveTo sets the index, current item and position text, then starts ShowAsync, which resets
 * the content and fills it with a bitmap, a file URL for the web surface, or a fallback message.
 * Index and Count decide whether the previous and next commands can run. The bitmap in Image
 * belongs to this class and is disposed when another item is shown and on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Media.Imaging;
using Valbera.Platform;
using Valbera.Viewer;
using Splat;

namespace Valbera.ViewModels.Viewer;

/// <summary>
/// The standalone viewer: a list of items, the current one, and what its content area shows.
/// Images are shown as bitmaps; web, video and audio items through the window's web surface,
/// at their own file URL only; anything else gets the fallback with open and show-in-folder.
/// </summary>
public partial class ViewerViewModel : ViewModelBase, IDisposable
{
    private readonly IPlatformService? _platformService;

    public ViewerViewModel() : this(Locator.Current.GetService<IPlatformService>())
    {
    }

    public ViewerViewModel(IPlatformService? platformService)
    {
        _platformService = platformService;
        // Starting at -1 means no item is current, so the first MoveTo(0) is not skipped as a
        // repeat.
        Index = -1;
        var hasPrevious = this.WhenAnyValue(v => v.Index, i => i > 0);
        // With 3 items, next is enabled at indexes 0 and 1 and disabled at 2. With no items, Index
        // -1 < -1 is false.
        var hasNext = this.WhenAnyValue(v => v.Index, v => v.Count, (i, c) => i < c - 1);
        PreviousCommand = ReactiveCommand.Create(() => MoveTo(Index - 1), hasPrevious);
        NextCommand = ReactiveCommand.Create(() => MoveTo(Index + 1), hasNext);
        CloseCommand = ReactiveCommand.Create(() => { });
        SetBackgroundCommand = ReactiveCommand.Create<ViewerBackground>(b => SelectedBackground = b);
        OpenCommand = ReactiveCommand.Create(() =>
        {
            if (Current != null) _platformService?.OpenFile(Current.Path);
        });
        ShowInFolderCommand = ReactiveCommand.Create(() =>
        {
            if (Current != null) _platformService?.OpenFolderWithFileSelected(Current.Path);
        });
    }

    public AvaloniaList<ViewerItemViewModel> Items { get; } = new();

    [Reactive] public partial int Index { get; set; }
    [Reactive] public partial int Count { get; set; }
    [Reactive] public partial ViewerItemViewModel? Current { get; set; }
    [Reactive] public partial string? PositionText { get; set; }
    [Reactive] public partial ViewerContent ContentKind { get; set; }
    [Reactive] public partial Bitmap? Image { get; set; }
    [Reactive] public partial string? WebUrl { get; set; }
    [Reactive] public partial bool IsImage { get; set; }
    [Reactive] public partial bool IsOpaque { get; set; }
    [Reactive] public partial bool HasFabric { get; set; }
    [Reactive] public partial ViewerBackground SelectedBackground { get; set; }
    [Reactive] public partial string? FallbackMessage { get; set; }
    public string LoadingText => "Loading…";

    public ReactiveCommand<Unit, Unit> PreviousCommand { get; }
    public ReactiveCommand<Unit, Unit> NextCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    public ReactiveCommand<ViewerBackground, Unit> SetBackgroundCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowInFolderCommand { get; }

    /// <summary>Replaces the items and moves to the one whose path is <paramref name="start"/> (else the first).</summary>
    public void Load(IReadOnlyList<ViewerItemViewModel> items, string? start)
    {
        Items.Clear();
        Items.AddRange(items);
        Count = Items.Count;
        // A null start, or a path not in the list, gives -1, which Math.Max turns into 0. The path
        // match ignores case.
        var index = items.ToList().FindIndex(e => string.Equals(e.Path, start, StringComparison.OrdinalIgnoreCase));
        // Reset so MoveTo does not skip the start index when it equals the old index, which would
        // leave the old item shown.
        Index = -1;
        MoveTo(Math.Max(index, 0));
    }

    /// <summary>Shows the item at <paramref name="index"/>; an index out of range is ignored.</summary>
    public void MoveTo(int index)
    {
        if (index < 0 || index >= Items.Count || index == Index) return;
        Index = index;
        Current = Items[index];
        PositionText = $"{index + 1} / {Items.Count}";
        // Not awaited, so the move returns at once and the content appears when loading ends.
        _ = ShowAsync(Current);
    }

    /// <summary>Whether a navigation of the web surface goes to the current item itself.</summary>
    public bool IsOwnUrl(Uri uri) => WebUrl != null && Uri.TryCreate(WebUrl, UriKind.Absolute, out var own) && own == uri;

    public void ShowWebFailure()
    {
        WebUrl = null;
        ShowFallback("The web view could not start on this system.");
    }

    private async Task ShowAsync(ViewerItemViewModel item)
    {
        WebUrl = null;
        IsImage = false;
        // The old bitmap is taken off the property before it is disposed, so nothing bound to
        // Image sees a disposed bitmap.
        var previous = Image;
        Image = null;
        previous?.Dispose();
        ContentKind = ViewerContent.Loading;
        switch (item.Kind)
        {
            case ViewerKind.Image:
                try
                {
                    // Decoding runs on a pool thread; the rest continues on the caller's captured
                    // context.
                    var bitmap = await Task.Run(() => new Bitmap(item.Path));
                    // A later move may have happened while the bitmap loaded.
                    if (!ReferenceEquals(Current, item)) { bitmap.Dispose(); return; }
                    Image = bitmap;
                    IsImage = true;
                    IsOpaque = ViewerCatalog.IsOpaque(item.Path);
                    ContentKind = ViewerContent.Image;
                }
                catch (Exception ex)
                {
                    LogHost.Default.Warn(ex, "Viewer could not load the image", nameof(ShowAsync));
                    ShowFallback("The image could not be read.");
                }
                break;
            case ViewerKind.Web or ViewerKind.Video or ViewerKind.Audio:
                WebUrl = new Uri(Path.GetFullPath(item.Path)).AbsoluteUri;
                ContentKind = ViewerContent.Web;
                break;
            default:
                ShowFallback($"Open {item.Name} in its default app to see it.");
                break;
        }
    }

    private void ShowFallback(string message)
    {
        FallbackMessage = message;
        ContentKind = ViewerContent.Fallback;
    }

    public void Dispose()
    {
        // Releases only the current bitmap and leaves the items and the web URL as they are.
        Image?.Dispose();
        Image = null;
    }
}
