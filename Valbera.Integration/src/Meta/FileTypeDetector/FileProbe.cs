using System;
using System.IO;
using System.Threading;

namespace Valbera.Integration.Meta.FileTypeDetector;

/// <summary>
/// Reads probe regions of a file on demand, with a shared byte budget. When a rule evaluation
/// needs more bytes than remain, Read returns null, and the detector treats that as inconclusive.
/// </summary>
internal sealed class FileProbe : IDisposable
{
    /// <summary>
    /// 16 &lt;&lt; 20 is 16 MiB (16,777,216 bytes), shared by every Read on this probe.
    /// </summary>
    internal const long DefaultBudget = 16 << 20;
    private readonly string _path;
    private FileStream _stream;
    private long _remaining;
    private long? _length;

    public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

    public FileProbe(string path, long budget = DefaultBudget)
    {
        _path = path;
        _remaining = budget;
    }

    public long Length => _length ??= new FileInfo(_path).Length;

    public long BytesRead { get; private set; }

    internal object ZipContainerCache { get; set; }

    /// <summary>Reads count bytes at offset, less if EOF comes first. Null means the budget is exhausted.</summary>
    public byte[] Read(long offset, int count)
    {
        CancellationToken.ThrowIfCancellationRequested();
        // An out-of-range request returns an empty array, not null, so callers see "no data"
        // rather than "budget exhausted".
        if (offset < 0 || count <= 0 || offset >= Length)
            return Array.Empty<byte>();
        // Clamp to the bytes before EOF so the budget check uses the real size: Length 100, offset
        // 90, count 20 gives n = 10.
        int n = (int)Math.Min(count, Length - offset);
        // The whole read is refused rather than partly served, and the budget stays unchanged.
        if (n > _remaining)
            return null;
        if (_stream == null)
            _stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.RandomAccess);
        _stream.Seek(offset, SeekOrigin.Begin);
        byte[] buf = new byte[n];
        int read = 0;
        while (read < n)
        {
            int got = _stream.Read(buf, read, n - read);
            if (got <= 0) break;
            read += got;
        }
        // Only bytes actually read are charged. The file can shrink after Length was cached, which
        // yields a short array.
        _remaining -= read;
        BytesRead += read;
        if (read == n)
            return buf;
        Array.Resize(ref buf, read);
        return buf;
    }

    public void Dispose() => _stream?.Dispose();
}
