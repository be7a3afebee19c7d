using System;
using System.Threading.Tasks;
using Avalonia.Input.Platform;

namespace Valbera.ViewModels.Input;

/// <summary>
/// Busy-tolerant text access through <see cref="ITextClipboard"/>. The busy check is the shared
/// <see cref="ClipboardReader.IsBusy"/>, not a second copy of it.
/// </summary>
public static class BusyTolerantClipboard
{
    /// <summary>
    /// <c>(false, null)</c> when the clipboard stays busy through every attempt. The caller decides
    /// what "nothing readable" means to it, hence the same tuple shape as
    /// <see cref="ClipboardReader.TryReadAsync{T}"/>.
    /// </summary>
    public static Task<(bool Read, string? Text)> TryGetTextAsync(
        ITextClipboard clipboard, string what = "text",
        Func<TimeSpan, Task>? delay = null)
        => ClipboardReader.TryReadAsync(clipboard.GetTextAsync, what, delay, _ => false);

    /// <summary>
    /// Retried write: a busy clipboard is retried with a short backoff; if it is still busy on the
    /// last attempt, the exception is passed on to the caller.
    /// </summary>
    public static async Task SetTextAsync(
        ITextClipboard clipboard, string text, Func<TimeSpan, Task>? delay = null)
    {
        // Tests can pass a delay that returns at once; otherwise each retry waits RetryDelay for
        // real.
        delay ??= Task.Delay;

        // With Attempts at 3 and RetryDelay at 100 ms, a clipboard that stays busy costs two
        // waits, about 200 ms, before the third failure is thrown.
        for (var attempt = 1; attempt <= ClipboardReader.Attempts; attempt++)
        {
            try
            {
                await clipboard.SetTextAsync(text);
                return;
            }
            catch (Exception ex) when (ClipboardReader.IsBusy(ex) && attempt < ClipboardReader.Attempts)
            {
                await delay(ClipboardReader.RetryDelay);
            }
        }
    }

    /// <summary>
    /// The convenience overload for <see cref="IClipboard"/> call sites, with a null clipboard
    /// a no-op.
    /// </summary>
    public static Task SetTextRetryingAsync(this IClipboard? clipboard, string text)
        => clipboard is null ? Task.CompletedTask : SetTextAsync(new TextClipboard(clipboard), text);
}
