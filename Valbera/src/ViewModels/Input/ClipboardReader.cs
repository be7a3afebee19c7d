using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Input;
using Valbera.Core;
using Valbera.Theme.Helpers;

namespace Valbera.ViewModels.Input;

/// <summary>
/// Busy-tolerant clipboard reader. The Windows clipboard is shared by the whole session, and any
/// process holding it open makes every other process's read throw. The caller decides what
/// "could not read" means to it, hence the tuple.
/// </summary>
public static class ClipboardReader
{
    /// <summary>CLIPBRD_E_CANT_OPEN (0x800401D0): another process holds the clipboard open right now.</summary>
    public const int ClipboardCantOpen = unchecked((int)0x800401D0);

    /// <summary>Total attempts: a first read plus a short backoff or two — the hold is momentary.</summary>
    public const int Attempts = 3;

    /// <summary>The backoff between attempts, shared with BusyTolerantClipboard.</summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

    /// <returns>
    /// Read once the clipboard is free — <c>(false, default)</c> (with a breadcrumb) when it stays
    /// busy through every attempt or holds an unreadable source; any other exception is passed on.
    /// </returns>
    public static async Task<(bool Read, T? Value)> TryReadAsync<T>(
        Func<Task<T?>> read, string what,
        Func<TimeSpan, Task>? delay = null,
        Func<Exception, bool>? unreadable = null)
    {
        // Defaults apply only when the caller passes null; BusyTolerantClipboard passes a
        // predicate that is always false, which turns off the unreadable-source check.
        delay ??= Task.Delay;
        unreadable ??= DataObjectFiles.IsUnreadableSource;

        // An unreadable source is not retried: it matches only the second filter, so the first
        // failure returns straight away.
        for (var attempt = 1; attempt <= Attempts; attempt++)
        {
            try
            {
                // A successful read that returns null still gives Read = true, so callers check
                // the value as well.
                return (true, await read());
            }
            catch (Exception ex) when (IsBusy(ex) && attempt < Attempts)
            {
                // This filter comes before the next one, so a busy error before the last attempt
                // is retried and never logged.
                await delay(RetryDelay);
            }
            catch (Exception ex) when (IsBusy(ex) || unreadable(ex))
            {
                // Busy through every attempt, or an unreadable source — the same caller outcome:
                // a breadcrumb and nothing read.
                ErrorReporter.Breadcrumb($"Clipboard could not be read ({what}): {ex.GetType().Name}: {ex.Message}", "paste");
                // Every attempt returns or throws, so the return after the loop can only be
                // reached if Attempts is less than 1.
                return (false, default);
            }
        }
        return (false, default);
    }

    /// <summary>
    /// What another process holding the clipboard looks like: a <see cref="COMException"/> with
    /// CLIPBRD_E_CANT_OPEN, or a <see cref="TimeoutException"/>.
    /// </summary>
    public static bool IsBusy(Exception ex) =>
        ex is COMException { HResult: ClipboardCantOpen } or TimeoutException;
}
