/*
 * Starts a loading display with an optional label, progress and cancellation source, and returns
 * an IDisposable handle.
 */
namespace Valbera.Integration;

public interface IShowLoading
{
    IDisposable ShowLoading(string? label = null, IProgress<int>? progress = null, CancellationTokenSource? cts = null);
}
