namespace Valbera.ViewModels.Input;

using System.Reflection;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Valbera.Core;

/// <summary>
/// Clipboard interop for Avalonia's <see cref="TextBox"/>.
/// </summary>
/// <remarks>
/// The built-in copy/paste shortcuts can fail when another process has the
/// OS clipboard open. This installs handlers for the text box's copy/cut/paste
/// events that route clipboard access through <see cref="BusyTolerantClipboard"/>,
/// using <see cref="Delay"/> between attempts.
/// </remarks>
public static class TextBoxClipboard
{
    private static IDisposable? _copying;
    private static IDisposable? _cutting;
    private static IDisposable? _pasting;

    /// <summary>
    /// An asynchronous delay used between clipboard access retries, with the delay
    /// as parameter.
    /// </summary>
    public static Func<TimeSpan, Task>? Delay { get; set; }

    /// <summary>
    /// Maps a text box to the clipboard its text should be written to.
    /// </summary>
    public static Func<TextBox, ITextClipboard?> ClipboardFor { get; set; } = DefaultClipboardFor;

    /// <summary>
    /// Snapshots the text box's undo state before its text is changed.
    /// </summary>
    private static readonly MethodInfo? SnapshotUndoRedo =
        typeof(TextBox).GetMethod("SnapshotUndoRedo", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// The ??= makes repeated calls install each handler only once.
    /// </summary>
    public static void Install()
    {
        // Each event gets its own handler. OnWrite takes a cut flag that decides whether the
        // selection is removed after copying.
        _copying ??= TextBox.CopyingToClipboardEvent.AddClassHandler<TextBox>(
            (box, e) => OnWrite(box, e, cut: false));
        _cutting ??= TextBox.CuttingToClipboardEvent.AddClassHandler<TextBox>(
            (box, e) => OnWrite(box, e, cut: true));
        _pasting ??= TextBox.PastingFromClipboardEvent.AddClassHandler<TextBox>(OnPaste);
    }

    public static void Uninstall()
    {
        _copying?.Dispose();
        _cutting?.Dispose();
        _pasting?.Dispose();
        _pasting = null;
        _cutting = null;
        _copying = null;
    }

    private static ITextClipboard? DefaultClipboardFor(TextBox box)
    {
        var clipboard = TopLevel.GetTopLevel(box)?.Clipboard;
        return clipboard is null ? null : new TextClipboard(clipboard);
    }

    private static void OnWrite(TextBox box, RoutedEventArgs e, bool cut)
    {
        // Skips events already handled or raised by a nested element, so only one handler writes
        // to the clipboard.
        if (e.Handled || e.Source != box)
        {
            return;
        }

        e.Handled = true;
        Write(box, cut);
    }

    private static void OnPaste(TextBox box, RoutedEventArgs e)
    {
        if (e.Handled || e.Source != box)
        {
            return;
        }

        e.Handled = true;
        Paste(box);
    }

    /// <summary>
    /// Because this is async void, any exception other than a busy clipboard escapes unobserved
    /// onto the UI context.
    /// </summary>
    private static async void Write(TextBox box, bool cut)
    {
        var clipboard = ClipboardFor(box);
        if (clipboard is null)
        {
            return;
        }

        var text = box.SelectedText;
        // Captures the text and selection so the cut can detect edits made while the clipboard
        // write was pending.
        var before = (box.Text, box.SelectionStart, box.SelectionEnd);
        try
        {
            await BusyTolerantClipboard.SetTextAsync(clipboard, text, Delay);
        }
        catch (Exception ex) when (ClipboardReader.IsBusy(ex))
        {
            ErrorReporter.Breadcrumb(
                $"Clipboard could not be written ({(cut ? "cut" : "copy")}): {ex.GetType().Name}: {ex.Message}",
                "copy");
            return;
        }

        // Cut deletes the selection, but only where nothing changed in between, e.g.
        // by typing while the copy was in flight.
        if (cut && !box.IsReadOnly && before == (box.Text, box.SelectionStart, box.SelectionEnd))
        {
            // Takes an undo snapshot through reflection before the text changes, so the edit can
            // be undone. If the method isn't found, the edit happens without a snapshot.
            SnapshotUndoRedo?.Invoke(box, [true]);
            box.SelectedText = string.Empty;
        }
    }

    private static async void Paste(TextBox box)
    {
        var clipboard = ClipboardFor(box);
        if (clipboard is null)
        {
            return;
        }

        var (available, text) = await BusyTolerantClipboard.TryGetTextAsync(clipboard, "text", Delay);
        // A busy clipboard or empty text leaves the box untouched, and no undo snapshot is taken.
        if (!available || string.IsNullOrEmpty(text))
        {
            return;
        }

        SnapshotUndoRedo?.Invoke(box, [true]);
        box.SelectedText = text;
    }
}
