/*
 * Streams a URL's response body to a file in 8 KB chunks and reports progress as a percentage when
 * the server gives a content length. The client created for the latest download is kept in a field
 * so that CancelAsync can cancel its pending requests and dispose it.
 */
using Valbera.Integration;

namespace Valbera.Core;

public class DownloadClient
{
    private HttpClient _httpClient;

    public async Task DownloadFileAsync(string url, IProgress<double> progress, CancellationToken token, string filePath, IHttpClientFactory httpClientFactory)
    {
        _httpClient = httpClientFactory.CreateDefault();

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("User-Agent", CoreUtils.GetUserAgent());
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
        // rather than buffered whole in memory.
        var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? -1L;
        var canReportProgress = total != -1 && progress != null;
        await using var contentStream = await response.Content.ReadAsStreamAsync(token);
        // FileMode.Create truncates any file already at filePath.
        await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 8192, true);
        var totalRead = 0L;
        var totalReads = 0L;
        var buffer = new byte[8192];
        var isMoreToRead = true;
        do
        {
            var read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
            if (read == 0)
            {
                isMoreToRead = false;
            }
            else
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), token);

                totalRead += read;
                totalReads += 1;

                // With a known length, every chunk reports; for example, 16384 of 65536 bytes read
                // gives 25.
                if (totalReads % 2000 == 0 || canReportProgress)
                {
                    progress?.Report(totalRead * 1d / (total * 1d) * 100);
                }
            }
        } while (isMoreToRead);
    }

    public void CancelAsync()
    {
        // Only acts when the client has a base address set.
        if (_httpClient != null && _httpClient.BaseAddress != null)
        {
            _httpClient.CancelPendingRequests();
            _httpClient.Dispose();
        }
    }
}
