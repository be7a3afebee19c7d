/*
 * Downloads an HTTP resource to a file, resuming interrupted transfers and putting the result in
 * place by a rename. The path overload writes into a uniquely named ".partial" sibling and runs
 * the stream overload with 5 resumes and a 1 s pause. It then moves the file over the target,
 * retrying while the target is locked, and deletes any leftover partial file. The stream overload
 * repeats GET requests and, once a validator is known, asks only for the remaining bytes with
 * Range and If-Range. It throws HttpFailedException on a non-success status, which it never
 * retries.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Valbera.Utils
{
    /// <summary>
    /// Carries the status code of a failed response, so NetworkErrors can decide whether it is
    /// transient.
    /// </summary>
    public class HttpFailedException : Exception
    {
        public HttpFailedException(HttpStatusCode code)
            : base($"The request returned with HTTP status code {code}")
        {
            Code = code;
        }

        public HttpStatusCode Code { get; }
    }

    public static class HttpClientExtensions
    {
        public const int DefaultMaxResumes = 5;

        /// <summary>
        ///     Downloads to a sibling temp file that's moved into place on success.
        /// </summary>
        public static async Task DownloadAsync(
            this HttpClient client,
            string requestUri,
            string filePath,
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            var finalPath = Path.GetFullPath(filePath);
            // The N-formatted GUID gives 32 hex digits, so parallel downloads to the same target
            // use different partial files; CreateNew below throws if the name already exists.
            var partialPath = $"{finalPath}.{Guid.NewGuid():N}.partial";

            try
            {
                // The stream is disposed before the move, which FileShare.None would otherwise
                // block.
                await using (var fileStream = new FileStream(
                                 partialPath,
                                 FileMode.CreateNew,
                                 FileAccess.Write,
                                 FileShare.None))
                {
                    await client.DownloadAsync(requestUri, fileStream, progress, cancellationToken, DefaultMaxResumes, TimeSpan.FromSeconds(1));
                }

                await MoveIntoPlaceAsync(partialPath, finalPath, cancellationToken);
            }
            finally
            {
                // After a successful move the partial file is gone and this does nothing; after a
                // failure or cancellation it removes the incomplete data.
                TryDelete(partialPath);
            }
        }

        /// <summary>
        /// Tries up to 10 moves. An IOException or UnauthorizedAccessException on attempts 1 to 9
        /// waits 200 ms times the attempt number (200, 400, up to 1800 ms), and the tenth failure
        /// propagates. Cancelling ct during a wait ends the loop with a cancellation exception.
        /// </summary>
        private static async Task MoveIntoPlaceAsync(
            string partialPath,
            string finalPath,
            CancellationToken ct)
        {
            var attempt = 1;
            while (true)
            {
                try
                {
                    File.Move(partialPath, finalPath, overwrite: true);
                    return;
                }
                catch (IOException)
                    when (attempt < 10)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), ct);
                }
                catch (UnauthorizedAccessException)
                    when (attempt < 10)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), ct);
                }

                attempt++;
            }
        }

        /// <summary>
        /// Any error here is swallowed, so cleanup cannot replace the exception leaving the finally
        /// block.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first successful response always resets the stream to empty, since that request
        /// carries no Range. State kept across attempts: totalRead is the byte count written,
        /// totalLength is the expected full size or 0 when unknown, and rangeConditionHeader is the
        /// ETag or Last-Modified validator of the last full response.
        /// </summary>
        public static async Task DownloadAsync(
            this HttpClient client,
            string url,
            FileStream file,
            IProgress<int> progress,
            CancellationToken token,
            int maxResumes,
            TimeSpan resumeDelay)
        {
            long totalRead = 0;
            long totalLength = 0;
            var resumeCount = 0;
            var lastPercentage = -1;
            const int bufferLength = 81920;
            var buffer = new byte[bufferLength];
            RangeConditionHeaderValue rangeConditionHeader = null;
            while (true)
            {
                using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                // Without a validator, a retry asks for the whole resource again.
                if (totalRead > 0 && rangeConditionHeader != null)
                {
                    // Continue where the previous attempt stopped, as long as the content is unchanged.
                    httpRequestMessage.Headers.Range = new RangeHeaderValue(totalRead, null);
                    httpRequestMessage.Headers.IfRange = rangeConditionHeader;
                }

                try
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // through the buffer rather than held in memory whole.
                    using var response = await client.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, token);

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpFailedException(response.StatusCode);
                    }

                    // A 206 appends at the current position. Any other success restarts the file,
                    // including a 200 sent because If-Range no longer matched.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        // A full response: start the file over from the beginning.
                        totalRead = 0;
                        file.SetLength(0);
                        file.Position = 0;

                        // Ignore Content-Length when the transfer is compressed (a decompressed-size
                        // total would never be reached).
                        var compressed = response.Content.Headers.ContentEncoding.Count > 0;
                        var contentLength = response.Content.Headers.ContentLength;
                        // A compressed or length-less response leaves totalLength 0, which turns
                        // off both progress reports and the completeness check.
                        totalLength = !compressed && contentLength.HasValue ? contentLength.Value : 0;

                        if (response.Headers.ETag != null)
                        {
                            rangeConditionHeader = new RangeConditionHeaderValue(response.Headers.ETag);
                        }
                        else if (response.Content.Headers.LastModified.HasValue)
                        {
                            rangeConditionHeader = new RangeConditionHeaderValue(response.Content.Headers.LastModified.Value);
                        }
                        else
                        {
                            // Without ETag or Last-Modified, later attempts cannot resume and
                            // fetch everything again.
                            rangeConditionHeader = null;
                        }
                    }

                    await using var responseStream = await response.Content.ReadAsStreamAsync(token);

                    int received;
                    while ((received = await responseStream.ReadAsync(buffer, token)) != 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, received), token);
                        totalRead += received;

                        // Progress is reported in whole percent, and only when it changes. For a
                        // 200000-byte body, a first read of 81920 bytes reports 40.
                        if (totalLength > 0)
                        {
                            var percentage = (int)(totalRead / (double)totalLength * 100);
                            if (percentage != lastPercentage)
                            {
                                lastPercentage = percentage;
                                progress?.Report(percentage);
                            }
                        }
                    }

                    // A body shorter than Content-Length is turned into an IOException, so the
                    // catch below resumes it.
                    if (totalLength > 0 && totalRead < totalLength)
                    {
                        throw new IOException("The response ended before the whole content was received.");
                    }

                    return;
                }
                catch (Exception ex) when (ex is IOException || (ex is TaskCanceledException && !token.IsCancellationRequested))
                {
                    // Retries IOExceptions, and cancellations not caused by token, such as an
                    // HttpClient timeout. HttpFailedException and caller cancellation propagate.
                    // With maxResumes 5 there are at most 6 attempts before
                    // IncompleteDownloadException wraps the last error.
                    if (resumeCount >= maxResumes)
                    {
                        throw new IncompleteDownloadException($"Incomplete download after being resumed {resumeCount} time(s).", ex);
                    }

                    resumeCount++;
                    if (resumeDelay > TimeSpan.Zero)
                    {
                        // Cancelling during the pause throws instead of retrying.
                        await Task.Delay(resumeDelay, token);
                    }
                }
            }
        }
    }
}
