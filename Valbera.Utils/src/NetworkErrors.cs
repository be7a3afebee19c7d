/*
 * Decides whether an exception means a transient network failure, a timeout or an HTML
 * interception page, and picks a message for the user. Each check walks the InnerException chain
 * with a depth cap. Cancellation through the caller's token never counts as transient or as a
 * timeout. Check also recurses into every inner exception of an AggregateException, and recognises
 * Azure.RequestFailedException by its type name, reading its Status property through reflection.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using System.Net.Http;
using System.Net.Sockets;

namespace Valbera.Utils
{
    public static class NetworkErrors
    {
        public const string HtmlPageMessage =
            "A proxy or sign-in page answered instead of Valbera's servers. Sign in to your network or check your proxy settings, then try again.";

        /// <summary>
        /// Starts the recursive Check at depth 0.
        /// </summary>
        public static bool IsTransientNetworkError(this Exception ex, CancellationToken callerToken = default)
        {
            return Check(ex, callerToken, depth: 0);
        }

        /// <summary>
        /// Walks at most 16 levels. A TimeoutException at any level counts. An
        /// OperationCanceledException counts only when its message mentions HttpClient.Timeout;
        /// otherwise the walk moves on to its inner exception.
        /// </summary>
        public static bool IsTimeout(this Exception ex, CancellationToken callerToken = default)
        {
            for (var depth = 0; ex != null && depth < 16; ex = ex.InnerException, depth++)
            {
                switch (ex)
                {
                    case OperationCanceledException operationCanceled:
                        if (callerToken.IsCancellationRequested)
                        {
                            return false;
                        }

                        if (operationCanceled.Message.Contains("HttpClient.Timeout", StringComparison.Ordinal))
                        {
                            return true;
                        }

                        break;
                    case TimeoutException:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the message of the first NetworkException within 16 levels, or else
        /// NetworkException.DefaultMessage.
        /// </summary>
        public static string NetworkMessageForUser(this Exception ex)
        {
            for (var depth = 0; ex != null && depth < 16; ex = ex.InnerException, depth++)
            {
                if (ex is NetworkException networkException)
                {
                    return networkException.Message;
                }
            }

            return NetworkException.DefaultMessage;
        }

        /// <summary>
        /// The transient codes are 407, 408, 429 and every 5xx: 503 gives true, 404 gives false.
        /// </summary>
        public static bool IsTransientStatusCode(HttpStatusCode code)
        {
            var transientStatus = code is HttpStatusCode.ProxyAuthenticationRequired or HttpStatusCode.RequestTimeout ||
                                  code == HttpStatusCode.TooManyRequests;

            return transientStatus || ((int)code >= 500 && (int)code <= 599);
        }

        public static bool IsHtmlPage(string mediaType, string body)
        {
            if (mediaType != null && mediaType.Contains("html", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (body == null)
            {
                return false;
            }

            var span = body.AsSpan().TrimStart().TrimStart('\uFEFF').TrimStart();

            return span.StartsWith("<!doctype html".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                   span.StartsWith("<html".AsSpan(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for relative or unparsable URLs.
        /// </summary>
        public static string HostOf(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : null;
        }

        /// <summary>
        /// Depths 0 through 16 are examined; a null exception, or any level deeper than that, gives
        /// false.
        /// </summary>
        private static bool Check(Exception ex, CancellationToken callerToken, int depth)
        {
            if (ex == null || depth > 16)
            {
                return false;
            }

            // Cases that return decide without looking further down; the canceled case recurses on
            // its own. Every other path falls through to the Azure check and then to the inner
            // exception.
            switch (ex)
            {
                case NetworkException:
                    return true;

                case OperationCanceledException operationCanceled:
                {
                    if (callerToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    if (operationCanceled.InnerException is TimeoutException ||
                        operationCanceled.Message.Contains("HttpClient.Timeout", StringComparison.Ordinal))
                    {
                        return true;
                    }

                    return Check(operationCanceled.InnerException, callerToken, depth + 1);
                }

                case HttpFailedException httpFailed:
                    return IsTransientStatusCode(httpFailed.Code);

                // A request exception without a status code counts as transient.
                case HttpRequestException httpRequest:
                    return httpRequest.StatusCode == null || IsTransientStatusCode(httpRequest.StatusCode.Value);

                case WebException webException:
                {
                    // RequestCanceled gives false; a WebException without an HTTP response counts
                    // as transient.
                    if (webException.Status == WebExceptionStatus.RequestCanceled)
                    {
                        return false;
                    }

                    var statusCode = (webException.Response as HttpWebResponse)?.StatusCode;
                    return statusCode == null || IsTransientStatusCode(statusCode.Value);
                }

                case SocketException or TimeoutException or AuthenticationException:
                    return true;

                // True if any inner exception is transient, each one checked a level deeper.
                case AggregateException aggregate:
                    foreach (var inner in aggregate.InnerExceptions)
                    {
                        if (Check(inner, callerToken, depth + 1))
                        {
                            return true;
                        }
                    }

                    return false;

                // IO and disposal errors count only when their Source starts with System.Net;
                // others fall through to their inner exception.
                case IOException or ObjectDisposedException:
                    if (ex.Source is { } source && source.StartsWith("System.Net", StringComparison.Ordinal))
                    {
                        return true;
                    }

                    break;
            }

            // A Status of 0 counts as transient alongside the transient HTTP codes.
            if (ex.GetType().FullName == "Azure.RequestFailedException")
            {
                var status = ex.GetType().GetProperty("Status")?.GetValue(ex);
                if (status is int numericStatus && (numericStatus == 0 || IsTransientStatusCode((HttpStatusCode)numericStatus)))
                {
                    return true;
                }
            }

            return Check(ex.InnerException, callerToken, depth + 1);
        }
    }
}
