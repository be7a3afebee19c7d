/*
 * Tests drive PrinterWatcher over real HTTP with hand-built IPP requests, and MessageProcessor
 * over message files, all inside a temporary folder that each test creates in the constructor and
 * deletes in Dispose. StartPrinters finds a free loopback port, writes a recipe and a printers.xml
 * naming that port and one printer "p1", starts the watcher and returns that printer's URL.
 * Request encodes an IPP 2.0 request, and Status, RequestId and Attribute read fields back out of
 * the raw response bytes. The message test points XDG_CONFIG_HOME at the test folder and the CLI
 * path at a missing file, so the queued run fails in a known way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalreTix;

public class JalreTixJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and they cannot
    /// see each other's spool or config files.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "jalretix-tests-" + Guid.NewGuid().ToString("N"));
    readonly HttpClient _http = new HttpClient();

    public JalreTixJobTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        _http.Dispose();
        // Any failure to delete is swallowed, so cleanup can never fail a test that has already
        // passed.
        try { Directory.Delete(_folder, true); } catch (Exception) { }
    }

    [Fact]
    public async Task PrinterAnswersGetPrinterAttributes()
    {
        using var printers = StartPrinters(_ => { }, out var url);

        // 0x000B is the IPP Get-Printer-Attributes operation.
        var response = await PostAsync(url, Request(0x000B, 41, url));

        Assert.Equal(0x0000, Status(response));
        Assert.Equal(41, RequestId(response));
        Assert.Equal("Test Printer", Attribute(response, "printer-name"));
    }

    [Fact]
    public async Task PrintJobStoresThePdfAndQueuesThePrintersRecipe()
    {
        var queued = new TaskCompletionSource<AgentMessage>();
        using var printers = StartPrinters(m => queued.TrySetResult(m), out var url);
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n");

        // In an IPP Print-Job, the document data follows the end-of-attributes tag, so the PDF
        // bytes are appended after the request's final 0x03.
        var response = await PostAsync(url, Request(0x0002, 7, url, ("job-name", "Report.pdf")).Concat(pdf).ToArray());

        Assert.Equal(0x0000, Status(response));
        Assert.Equal("job-completed-successfully", Attribute(response, "job-state-reasons"));
        // WhenAny against a 10 second delay makes a missing enqueue fail the assertion instead of
        // hanging the test.
        Assert.Same(queued.Task, await Task.WhenAny(queued.Task, Task.Delay(10000)));
        var message = queued.Task.Result;
        Assert.Equal(Path.Combine(_folder, "recipe.xml"), message.RecipePath);
        var stored = Assert.Single(message.FileInputPaths);
        // The stored copy goes to spool/{printer Id}/{job-name}.
        Assert.Equal(Path.Combine(_folder, "spool", "p1", "Report.pdf"), stored);
        Assert.Equal(pdf, File.ReadAllBytes(stored));
    }

    [Fact]
    public async Task UnknownOperationGetsOperationNotSupported()
    {
        using var printers = StartPrinters(_ => { }, out var url);

        var response = await PostAsync(url, Request(0x0010, 3, url));

        // The IPP error comes back in the body of an HTTP 200 response, so PostAsync's status
        // check still passes.
        Assert.Equal(0x0501, Status(response));
        Assert.Equal(3, RequestId(response));
    }

    [Fact]
    public async Task PrinterThatIsNotConfiguredIsNotFound()
    {
        using var printers = StartPrinters(_ => { }, out var url);
        var other = url.Replace("/ipp/p1", "/ipp/p2");

        // p2 is not in printers.xml; _http is called directly because PostAsync would assert 200,
        // and the watcher answers with HTTP 404 rather than an IPP status.
        var response = await _http.PostAsync(other, new ByteArrayContent(Request(0x000B, 1, other)));

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    /// <summary>
    /// The message folder is under the user's application data; Mono takes that from
    /// XDG_CONFIG_HOME, so the test points it at its own folder.
    /// </summary>
    [Fact]
    public void MessageFilesAreReadQueuedAndRunAndAMalformedOneIsDropped()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        var messages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valbera", "agent-messages");
        Assert.StartsWith(_folder, messages);
        Directory.CreateDirectory(messages);
        // A malformed message, older than the good one, is dropped and does not block it.
        var malformed = Path.Combine(messages, "m0.xml");
        File.WriteAllText(malformed, "<AgentMessage><RecipePath>oops");
        // The pause gives m0 an earlier timestamp than m1, so the two files have a clear order.
        Thread.Sleep(50);
        var messageFile = Path.Combine(messages, "m1.xml");
        File.WriteAllText(messageFile,
            "<AgentMessage><RecipePath>/r/recipe.xml</RecipePath>" +
            "<FileInputPaths><string>/in/a.pdf</string><string>/in/b.pdf</string></FileInputPaths></AgentMessage>");
        // CliPath is static, so this value stays set for any later test in the same process.
        Executor.CliPath = Path.Combine(_folder, "no-such-cli");

        var toaster = new RecordingToaster();
        var scheduler = new Scheduler(toaster);
        var processed = new List<AgentMessage>();
        scheduler.Processed += (obj, args) => processed.Add(args.Message);
        // The assertions that follow expect Init to have read, queued and run both files before it
        // returns.
        new MessageProcessor(scheduler).Init();

        var message = Assert.Single(processed);
        Assert.Equal("/r/recipe.xml", message.RecipePath);
        Assert.Equal(new[] { "/in/a.pdf", "/in/b.pdf" }, message.FileInputPaths);
        Assert.Equal(messageFile, message.MessageFilePath);
        Assert.False(File.Exists(messageFile));
        Assert.False(File.Exists(malformed));
        // The CLI could not be started: the run is reported as failed.
        Assert.Equal(new[] { "started recipe", "failed recipe" }, toaster.Shown);
    }

    PrinterWatcher StartPrinters(Action<AgentMessage> enqueue, out string url)
    {
        // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so the
        // watcher can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var recipe = Path.Combine(_folder, "recipe.xml");
        File.WriteAllText(recipe, "<Recipe><Name>recipe</Name></Recipe>");
        var config = Path.Combine(_folder, "printers.xml");
        File.WriteAllText(config, $"<Printers Port=\"{port}\"><Printer Id=\"p1\" Name=\"Test\" PrinterName=\"Test Printer\" Recipe=\"{recipe}\" /></Printers>");

        var printers = new PrinterWatcher(enqueue, config, Path.Combine(_folder, "spool"));
        printers.Init();
        // The watcher must take its port from the Port attribute of printers.xml.
        Assert.Equal(port, printers.Port);
        url = $"http://127.0.0.1:{port}/ipp/p1";
        return printers;
    }

    async Task<byte[]> PostAsync(string url, byte[] body)
    {
        var response = await _http.PostAsync(url, new ByteArrayContent(body));
        // Every IPP answer, errors included, is expected inside an HTTP 200.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>An IPP 2.0 request with the operation attributes every client sends.</summary>
    static byte[] Request(int operation, int requestId, string url, params (string Name, string Value)[] names)
    {
        // IPP header: version 2.0, then the operation id as two big-endian bytes; for example,
        // 0x000B becomes 0x00, 0x0B.
        var bytes = new List<byte> { 2, 0, (byte)(operation >> 8), (byte)operation };
        bytes.AddRange(Int(requestId));
        // 0x01 opens the operation-attributes group; charset, natural language and printer-uri
        // must come first, in that order.
        bytes.Add(0x01);
        AddAttribute(bytes, 0x47, "attributes-charset", "utf-8");
        AddAttribute(bytes, 0x48, "attributes-natural-language", "en");
        // printer-uri uses the ipp: scheme with the same host, port and path.
        AddAttribute(bytes, 0x45, "printer-uri", url.Replace("http:", "ipp:"));
        // Extra attributes go in with tag 0x42, nameWithoutLanguage.
        foreach (var (name, value) in names) AddAttribute(bytes, 0x42, name, value);
        // 0x03 is end-of-attributes; any document data comes after it.
        bytes.Add(0x03);
        return bytes.ToArray();
    }

    /// <summary>
    /// Each attribute is its tag, a two-byte big-endian name length, the name, a two-byte value
    /// length and the value; "en" becomes 0x00 0x02 'e' 'n'.
    /// </summary>
    static void AddAttribute(List<byte> bytes, byte tag, string name, string value)
    {
        bytes.Add(tag);
        foreach (var text in new[] { name, value })
        {
            var b = Encoding.UTF8.GetBytes(text);
            bytes.Add((byte)(b.Length >> 8));
            bytes.Add((byte)b.Length);
            bytes.AddRange(b);
        }
    }

    /// <summary>
    /// Big-endian; 41 becomes 00 00 00 29.
    /// </summary>
    static byte[] Int(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

    /// <summary>
    /// The status code takes the place of the operation id, at bytes 2 and 3, after the two version
    /// bytes.
    /// </summary>
    static int Status(byte[] response) => response[2] << 8 | response[3];

    static int RequestId(byte[] response) => response[4] << 24 | response[5] << 16 | response[6] << 8 | response[7];

    /// <summary>The first value of a named text attribute in a response, or null.</summary>
    static string Attribute(byte[] response, string name)
    {
        // The walk starts after the 8-byte header and stops at the end-of-attributes tag 0x03.
        for (var i = 8; i < response.Length && response[i] != 0x03;)
        {
            // Bytes below 0x10 are group delimiter tags with no name or value, so each one is
            // skipped by a single byte.
            if (response[i] < 0x10) { i++; continue; }
            var nameLength = response[i + 1] << 8 | response[i + 2];
            var n = Encoding.UTF8.GetString(response, i + 3, nameLength);
            var valueAt = i + 3 + nameLength;
            var valueLength = response[valueAt] << 8 | response[valueAt + 1];
            // Further values of a multi-valued attribute carry an empty name, so they never match
            // and the first value is the one returned.
            if (n == name) return Encoding.UTF8.GetString(response, valueAt + 2, valueLength);
            i = valueAt + 2 + valueLength;
        }
        return null;
    }

    /// <summary>
    /// Keeps one line per toast, "started", "finished" or "failed" plus the recipe name, so a test
    /// can check their order.
    /// </summary>
    class RecordingToaster : IToasterManager
    {
        public List<string> Shown { get; } = new List<string>();
        public void StartedToaster(string recipeName, List<string> inputPaths) => Shown.Add("started " + recipeName);
        public void FinishedToaster(string recipeName, List<CliJobResult> jobResult) => Shown.Add("finished " + recipeName);
        public void FailedToaster(string recipeName, string message) => Shown.Add("failed " + recipeName);
        public void Clear() { }
    }
}
