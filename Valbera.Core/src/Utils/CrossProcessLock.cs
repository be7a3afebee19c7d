using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Valbera.Core.Utils;

/// <summary>
/// An OS-level, auto-releasing mutex shared across Valbera instances.
///
/// Acquire opens (or creates) <paramref name="lockPath"/> with FileShare.None —
/// only one process can hold that handle. DeleteOnClose makes the OS remove
/// the file the instant the holder vanishes, crash included, so there is never a
/// stale lock to clean up and a fresh create is uncontended.
///
/// Released by disposing the returned stream; the caller owns it. Returns null if
/// the lock is still held at <paramref name="timeout"/> or the directory does not exist.
/// </summary>
internal static class CrossProcessLock
{
    /// <summary>
    /// Polls every 250 ms until the deadline, and cancellation throws instead of returning null.
    /// </summary>
    public static async Task<IDisposable?> AcquireAsync(string lockPath, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // bufferSize 1 keeps FileStream from buffering, since the stream is used only as a
                // lock handle.
                return new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,       // works concurrently: both create -> one gets it, the other waits
                    FileAccess.ReadWrite,
                    FileShare.None,              // exclusive, cross-process/instance
                    bufferSize: 1,
                    FileOptions.DeleteOnClose    // auto-removed on close/crash (incl. releaser's using)
                );
            }
            catch (DirectoryNotFoundException)
            {
                // A missing directory is never retried, because creating the file cannot succeed
                // there.
                return null;
            }
            catch (IOException ex) when (ex.IsFileIsUsedByOtherProcess() && DateTime.UtcNow < deadline)
            {
                await Task.Delay(250, ct);
            }
            catch (IOException ex) when (ex.IsFileIsUsedByOtherProcess())
            {
                return null;
            }
        }
    }
}
