/*
 * Serves HTTP/1.1 on the loopback address only, for one injected handler. Start binds the listener
 * and runs an accept loop that gives each connection its own ServeAsync task. ServeAsync reads
 * headers byte by byte, checks the path, and for a POST buffers the whole body in memory before
 * calling the handler. A connection serves request after request until the client closes it, the
 * handler throws, or a refused client was waiting for 100-continue.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalreTix
{
    /// <summary>
    /// A small HTTP/1.1 server on 127.0.0.1 for the virtual printers. A POST hands its body to the
    /// handler and answers with the handler's bytes as application/ipp; a GET only tells that the
    /// path is served. Paths that isKnownPath refuses get 404 before the body is read.
    /// </summary>
    public class LoopbackHttpServer : IDisposable
    {
        readonly TcpListener _listener;
        /// <summary>
        /// Receives the path, the buffered body positioned at its start, and the stop token; its
        /// bytes become the body of a 200 application/ipp answer.
        /// </summary>
        readonly Func<string, Stream, CancellationToken, Task<byte[]>> _handler;
        readonly Func<string, bool> _isKnownPath;
        readonly CancellationTokenSource _stop = new();

        public LoopbackHttpServer(int port, Func<string, Stream, CancellationToken, Task<byte[]>> handler, Func<string, bool> isKnownPath)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _handler = handler;
            _isKnownPath = isKnownPath;
        }

        /// <summary>
        /// With port 0 the listener picks a free port, which this property reports only after
        /// Start.
        /// </summary>
        public IPEndPoint LocalEndpoint => (IPEndPoint)_listener.LocalEndpoint;

        /// <summary>Binds the port at once (throwing if it is taken) and accepts in the background.</summary>
        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptAsync);
        }

        async Task AcceptAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                // Dispose stops the listener, which makes the pending accept throw and ends this
                // loop.
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; } // Stopped
                // Not awaited, so a slow or idle client does not hold up accepting the next
                // connection.
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        /// <summary>Answers requests on one connection until the client closes it.</summary>
        async Task ServeAsync(TcpClient client)
        {
            // The buffer matters because ReadLine pulls single bytes.
            using (client)
            using (var stream = new BufferedStream(client.GetStream()))
            {
                try
                {
                    while (!_stop.IsCancellationRequested)
                    {
                        var requestLine = ReadLine(stream);
                        // A closed connection or a blank request line ends the connection.
                        if (string.IsNullOrEmpty(requestLine)) return;

                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (var line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
                        {
                            var colon = line.IndexOf(':');
                            // Lines without a colon, or starting with one, are skipped; a repeated
                            // header keeps its last value.
                            if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                        }

                        var parts = requestLine.Split(' ');
                        var method = parts[0];
                        var path = parts.Length > 1 ? new Uri(new Uri("http://127.0.0.1/"), parts[1]).AbsolutePath : "/";

                        var waitsToSend = headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase);
                        if (!_isKnownPath(path))
                        {
                            // A client waiting for "100 Continue" has not sent its body; any other
                            // body is read and dropped, so that the answer is not lost in a reset.
                            if (!waitsToSend) ReadBody(stream, headers);
                            await WriteAsync(stream, 404, "Not Found", "text/plain", Encoding.UTF8.GetBytes("No printer here"), close: waitsToSend);
                            // Closed, since any body the client might still send would otherwise
                            // be read as the next request.
                            if (waitsToSend) return;
                            continue;
                        }
                        // Any method other than POST, not only GET, gets this fixed answer.
                        if (method != "POST")
                        {
                            await WriteAsync(stream, 200, "OK", "text/plain", Encoding.UTF8.GetBytes("Valbera virtual printer"));
                            continue;
                        }

                        if (waitsToSend)
                        {
                            var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                            await stream.WriteAsync(go, 0, go.Length);
                            await stream.FlushAsync();
                        }

                        var body = ReadBody(stream, headers);
                        byte[] response;
                        // A throwing handler gets an empty 500 with Connection: close, and the
                        // connection ends.
                        try { response = await _handler(path, body, _stop.Token); }
                        catch (Exception ex)
                        {
                            Utils.LogError($"Virtual printers: {ex.Message}");
                            await WriteAsync(stream, 500, "Internal Server Error", "text/plain", new byte[0], close: true);
                            return;
                        }
                        await WriteAsync(stream, 200, "OK", "application/ipp", response);
                    }
                }
                catch (Exception) { } // The client went away
            }
        }

        /// <summary>The whole body, by Content-Length or chunked transfer encoding.</summary>
        static Stream ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            var body = new MemoryStream();
            // Chunked wins over Content-Length; with neither header the body is empty.
            if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                while (true)
                {
                    // Each size line is hex with optional extensions after ';', e.g. "1a;name=v"
                    // gives 26 bytes.
                    var size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16);
                    if (size == 0)
                    {
                        // Trailers up to the empty line
                        while (!string.IsNullOrEmpty(ReadLine(stream))) { }
                        break;
                    }
                    Copy(stream, body, size);
                    // Skips the CR LF that ends each chunk's data.
                    ReadLine(stream);
                }
            }
            else if (headers.TryGetValue("Content-Length", out var length))
            {
                // A Content-Length that is not a number throws, which drops the connection.
                Copy(stream, body, long.Parse(length));
            }
            // Rewound so the handler reads from the first byte.
            body.Position = 0;
            return body;
        }

        static void Copy(Stream from, Stream to, long count)
        {
            var buffer = new byte[81920];
            while (count > 0)
            {
                var n = from.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                // A stream that ends before count bytes throws instead of giving a short body.
                if (n == 0) throw new EndOfStreamException();
                to.Write(buffer, 0, n);
                count -= n;
            }
        }

        /// <summary>One line without its CR LF; null at the end of the stream.</summary>
        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            // Each byte becomes one char and CR bytes are dropped wherever they appear; a blank
            // line gives "", which ends the header loop.
            for (var b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0) return line.Length > 0 ? line.ToString() : null;
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }

        static async Task WriteAsync(Stream stream, int status, string reason, string contentType, byte[] body, bool close = false)
        {
            // Content-Length is always sent so the client can find where this answer ends on a
            // kept-alive connection.
            var head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\n" +
                (close ? "Connection: close\r\n" : "") + "\r\n");
            await stream.WriteAsync(head, 0, head.Length);
            await stream.WriteAsync(body, 0, body.Length);
            await stream.FlushAsync();
        }

        public void Dispose()
        {
            // Cancelling makes both loops stop at their next check; stopping the listener ends the
            // pending accept.
            _stop.Cancel();
            _listener.Stop();
        }
    }
}
