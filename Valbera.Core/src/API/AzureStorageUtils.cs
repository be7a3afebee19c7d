/*
 * Sends a stream to a blob address with an HTTP PUT, and saves a blob address's content to a file
 * with a GET. Both directions read through ProgressStream, which turns bytes read into a
 * percentage for the callback. Each reports 100 once the transfer ends.
 */
using System.Net.Http.Headers;

namespace Valbera.API;

/// <summary>
/// Moves a cloud skill's files to and from the blob addresses the conversion service hands out.
/// </summary>
public static class AzureStorageUtils
{
	/// <summary>
	/// No timeout, so large blobs are not cut off at HttpClient's default 100 seconds; only ct ends
	/// a transfer.
	/// </summary>
	private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

	public static async Task Upload(Uri uploadUri, string mimeType, Stream content, Action<int> progress, CancellationToken ct)
	{
		// A stream that cannot seek gets length 0, so only the closing 100 is reported.
		var length = content.CanSeek ? content.Length : 0;
		using var body = new StreamContent(new ProgressStream(content, length, progress));
		body.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(mimeType) ? "application/octet-stream" : mimeType);
		using var request = new HttpRequestMessage(HttpMethod.Put, uploadUri) { Content = body };
		// Azure Blob Storage needs this header on a PUT that creates a blob.
		request.Headers.Add("x-ms-blob-type", "BlockBlob");
		using var response = await Client.SendAsync(request, ct);
		response.EnsureSuccessStatusCode();
		progress?.Invoke(100);
	}

	public static async Task Download(Uri downloadUri, string path, Action<int> progress, CancellationToken ct)
	{
		using var response = await Client.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, ct);
		response.EnsureSuccessStatusCode();
		// Without a Content-Length the length is 0 and progress only jumps to 100 at the end.
		var length = response.Content.Headers.ContentLength ?? 0;
		await using var source = new ProgressStream(await response.Content.ReadAsStreamAsync(ct), length, progress);
		// File.Create replaces a file that already exists at path.
		await using var target = File.Create(path);
		await source.CopyToAsync(target, ct);
		progress?.Invoke(100);
	}

	/// <summary>
	/// Reports the share of the stream read so far, in percent, when its length is known.
	/// </summary>
	private sealed class ProgressStream(Stream inner, long length, Action<int> progress) : Stream
	{
		private long _read;

		public override int Read(byte[] buffer, int offset, int count)
		{
			var n = inner.Read(buffer, offset, count);
			_Report(n);
			return n;
		}

		public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
		{
			var n = await inner.ReadAsync(buffer, cancellationToken);
			_Report(n);
			return n;
		}

		private void _Report(int n)
		{
			_read += n;
			if (length > 0)
			{
				// With length 200, reads of 50 and then 100 bytes report 25 and then 75. Min caps
				// the value at 100 if more bytes arrive than announced.
				progress?.Invoke((int)Math.Min(100, _read * 100 / length));
			}
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => length;
		public override long Position { get => _read; set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Disposing the wrapper also disposes the wrapped stream. In Upload that means the
				// caller's content stream is closed along with body.
				inner.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
