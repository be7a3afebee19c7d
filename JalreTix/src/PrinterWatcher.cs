/*
 * Runs a set of local IPP printers. It reads printer definitions and a port from an XML file,
 * keeps a loopback HTTP listener open while at least one printer is defined, and answers IPP
 * requests sent to paths of the form /ipp/{id}. Each document body from a Print-Job or
 * Send-Document request is written to a spool folder for that printer. A message naming the file
 * and the printer's recipe is then passed to the enqueue callback on a background task, one call
 * at a time. Refresh rebuilds the printer table under a lock on the instance. It runs from Init
 * and, with the Scheduler constructor, whenever the config file monitor fires. A spooled file is
 * deleted after its recipe succeeds, or at the next Init once it is older than KeepFailed.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace JalreTix
{
    /// <summary>
    /// Virtual printers. Each one is an IPP Everywhere printer that loops back
    /// through this computer. The OS already knows how to print, so nothing here
    /// pretends to speak the wire protocol of any particular application.
    /// </summary>
    public class PrinterWatcher : IDisposable
    {
        /// <summary>
        /// Configuration lives under the roaming application data folder, so it follows the user
        /// rather than the machine.
        /// </summary>
        public static string DefaultConfigPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valbera", "printers.xml");

        /// <summary>
        /// Each printer gets its own subfolder here, named by its Id (see ReceiveAsync), and
        /// CleanUpSpool scans every subfolder.
        /// </summary>
        public static string DefaultSpoolRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valbera", "printed");

        /// <summary>A failed print is kept for this long before being cleaned up.</summary>
        public static readonly TimeSpan KeepFailed = TimeSpan.FromDays(7);

        /// <summary>
        /// With the Scheduler constructor this is Scheduler.EnqueueMessage, which does not return
        /// until the recipe has run and its Completed callback has fired.
        /// </summary>
        readonly Action<AgentMessage> _enqueue;
        readonly string _configPath;
        readonly string _spoolRoot;
        /// <summary>
        /// Only the Scheduler constructor sets this. With the other constructor it stays null,
        /// config changes are not picked up, and Dispose has to allow for the null.
        /// </summary>
        readonly FileMonitor _configMonitor;

        /// <summary>
        /// Jobs keyed by id, so Send-Document and Get-Job-Attributes can find a job created by an
        /// earlier request. NewJob prunes it.
        /// </summary>
        readonly ConcurrentDictionary<int, PrintJob> _jobs = new();
        /// <summary>
        /// Serialises calls to _enqueue. Because the Scheduler's enqueue blocks for a whole recipe
        /// run, the semaphore is held until that recipe finishes.
        /// </summary>
        readonly SemaphoreSlim _oneAtATime = new(1, 1);
        /// <summary>
        /// Only changed through Interlocked.Increment, so the first job id is 1 and id 0 never
        /// refers to a job.
        /// </summary>
        int _lastJobId;

        /// <summary>
        /// Replaced wholesale under lock(this) rather than mutated, with keys compared ignoring
        /// case.
        /// </summary>
        Dictionary<string, PrinterConfig> _printers = new();
        LoopbackHttpServer _server;
        /// <summary>
        /// The port the live server was started on, or 0 when there is none. Any configured port
        /// then compares unequal, which triggers a fresh bind.
        /// </summary>
        int _port;
        bool _disposed;

        /// <summary>
        /// The chained constructor sets _configPath before the monitor is created on it. The
        /// monitor calls Refresh on every change.
        /// </summary>
        public PrinterWatcher(Scheduler scheduler) : this(scheduler.EnqueueMessage, DefaultConfigPath, DefaultSpoolRoot)
        {
            _configMonitor = new FileMonitor(_configPath, Refresh);
        }

        /// <summary>
        /// Creates no file monitor, so the configuration is read only when Init runs.
        /// </summary>
        public PrinterWatcher(Action<AgentMessage> enqueue, string configPath, string spoolRoot)
        {
            _enqueue = enqueue;
            _configPath = configPath;
            _spoolRoot = spoolRoot;
        }

        /// <summary>The port we are actually listening on, or 0.</summary>
        public int Port => _server?.LocalEndpoint.Port ?? 0;

        /// <summary>Reads the configuration, opens the port if needed, and cleans up old prints.</summary>
        public void Init()
        {
            // Refresh runs synchronously, so the listener is open (or the failure logged) before
            // Init returns. The spool cleanup goes to the thread pool so Init does not wait on a
            // directory scan.
            Refresh();
            Task.Run(CleanUpSpool);
        }

        /// <summary>
        /// Called from Init and from the file monitor's callback, possibly on another thread, hence
        /// the lock.
        /// </summary>
        void Refresh()
        {
            lock (this)
            {
                // A monitor callback that arrives after Dispose must not reopen the listener.
                if (_disposed) return;
                // ReadXml reports port 0 and no printers for a missing, unreadable or out-of-range
                // file, so a bad file closes the listener.
                var (port, printers) = PrinterConfig.ReadXml(_configPath);
                // Duplicate Ids that differ only in case collapse to the first one in file order.
                // For example, "Office" and "office" keep the "Office" entry.
                _printers = printers.GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // No printers, or a different port: drop the listener. Re-binding is not
                // guaranteed to succeed (another program may have grabbed the port since
                // we let it go), so log it and try again next time around.
                if (_printers.Count == 0 || port != _port)
                {
                    // When printers remain and the port is unchanged, the existing server is kept,
                    // so connections in progress are not cut by a config edit.
                    _server?.Dispose();
                    _server = null;
                    _port = 0;
                }

                // This also retries a bind that failed last time, because a failure leaves _server
                // null and _port 0.
                if (_printers.Count > 0 && _server == null)
                {
                    try
                    {
                        // The predicate passed here is true only for paths that Find resolves to a
                        // configured printer.
                        _server = new LoopbackHttpServer(port, HandleAsync, path => Find(path) != null);
                        _server.Start();
                        // _port is set only after Start succeeds, so a failed bind is retried on
                        // the next Refresh even if the port is unchanged.
                        _port = port;
                    }
                    catch (Exception ex)
                    {
                        _server = null;
                        Utils.LogError($"Virtual printers: could not listen on 127.0.0.1:{port}. {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Example: "/ipp/office/job/3" trims to "ipp/office/job/3" and splits into four parts.
        /// "ipp" matches, and "office" is looked up ignoring case. Extra segments are ignored,
        /// which is why the job-uri form still resolves. "/" or "/print/office" returns null.
        /// </summary>
        PrinterConfig Find(string path)
        {
            var parts = path.Trim('/').Split('/');
            if (parts.Length < 2 || !parts[0].Equals("ipp", StringComparison.OrdinalIgnoreCase)) return null;
            // The lock is needed because Refresh swaps the dictionary from another thread.
            lock (this) return _printers.GetValueOrDefault(parts[1]);
        }


        /// <summary>
        /// Parses the IPP request from the body, then dispatches on the operation. For Print-Job
        /// and Send-Document, ReceiveAsync copies whatever remains in body after IppRequest.Read,
        /// so the parse must happen first. Returns the encoded response bytes.
        /// </summary>
        internal async Task<byte[]> HandleAsync(string path, Stream body, CancellationToken ct)
        {
            IppRequest request;
            // An unparsable request has no version or request id to echo, so the error response is
            // built from an empty request marked as version 2.
            try { request = IppRequest.Read(body); }
            catch (Exception) { return IppWriter.Response(new IppRequest { VersionMajor = 2 }, IppStatus.BadRequest).End(); }

            var printer = Find(path);
            if (printer == null)
            {
                return IppWriter.Response(request, IppStatus.NotFound).End();
            }

            // Port is read from the live server, so the URIs handed back match where the client
            // actually connected.
            var printerUri = $"ipp://127.0.0.1:{Port}/ipp/{printer.Id}";
            switch (request.Operation)
            {
                case IppOperation.GetPrinterAttributes:
                    return PrinterAttributes(IppWriter.Response(request), printer, printerUri).End();

                // Validate-Job is accepted without checking any of the job attributes.
                case IppOperation.ValidateJob:
                    return IppWriter.Response(request).End();

                // Create-Job registers a job with no document. Completed stays false, so it
                // reports Processing until Send-Document delivers the data.
                case IppOperation.CreateJob:
                    {
                        var job = NewJob(printer, request.Get("job-name"));
                        return JobAttributes(IppWriter.Response(request), printerUri, job).End();
                    }

                // The document arrives in the same request, so the response is sent only after the
                // file is written and the recipe is queued.
                case IppOperation.PrintJob:
                    {
                        var job = NewJob(printer, request.Get("job-name"));
                        await ReceiveAsync(printer, job, body, ct);
                        return JobAttributes(IppWriter.Response(request), printerUri, job).End();
                    }

                case IppOperation.SendDocument:
                    {
                        // A missing job-id becomes 0, which no job ever has. A job created on a
                        // different printer is also treated as not found.
                        if (!_jobs.TryGetValue(request.GetInteger("job-id") ?? 0, out var job) || job.Printer.Id != printer.Id)
                        {
                            return IppWriter.Response(request, IppStatus.NotFound).End();
                        }
                        await ReceiveAsync(printer, job, body, ct);
                        return JobAttributes(IppWriter.Response(request), printerUri, job).End();
                    }

                case IppOperation.GetJobAttributes:
                    {
                        // Unlike Send-Document, this does not check that the job belongs to the
                        // printer in the path.
                        if (!_jobs.TryGetValue(request.GetInteger("job-id") ?? 0, out var job))
                        {
                            return IppWriter.Response(request, IppStatus.NotFound).End();
                        }
                        return JobAttributes(IppWriter.Response(request), printerUri, job).End();
                    }

                case IppOperation.CancelJob:
                case IppOperation.GetJobs:
                    // Nothing we can interrupt mid-way, and nothing printed is withdrawn

                    return IppWriter.Response(request).End();

                // Anything not listed in operations-supported gets a not-supported status rather
                // than an error.
                default:
                    return IppWriter.Response(request, IppStatus.OperationNotSupported).End();
            }
        }

        /// <summary>
        /// Ids only grow, so after adding a job every id more than 100 below it is dropped.
        /// Example: adding id 250 removes keys below 150 and keeps 150 through 250, at most 101
        /// jobs.
        /// </summary>
        PrintJob NewJob(PrinterConfig printer, string jobName)
        {
            var job = new PrintJob(Interlocked.Increment(ref _lastJobId), printer, jobName);
            _jobs[job.Id] = job;

            // Keep the table from growing for ever
            foreach (var key in _jobs.Keys.Where(k => k < job.Id - 100).ToList()) _jobs.TryRemove(key, out _);

            return job;
        }

        /// <summary>
        /// Writes the document to a new file in the printer's spool folder and marks the job
        /// completed. Unless the file is empty, it queues the recipe without waiting for it to run.
        /// </summary>
        async Task ReceiveAsync(PrinterConfig printer, PrintJob job, Stream body, CancellationToken ct)
        {
            var folder = Path.Combine(_spoolRoot, printer.Id);
            Directory.CreateDirectory(folder);

            // DateTime.Now matters only when the job name yields no usable file name.
            var path = UniquePath(folder, FileName(job.Name, DateTime.Now));

            // The using block closes the file before its length is checked and before a recipe is
            // given the path.
            using (var file = File.Create(path))
            {
                // If the copy throws, for example on cancellation, the exception leaves this
                // method before Completed is set or any recipe is queued.
                await body.CopyToAsync(file, ct);
            }

            // The job is marked completed even when the document turns out to be empty, so a
            // client polling it still sees it finish.
            job.Completed = true;

            // Not every application sends a document for every job. Don't run a recipe on nothing.
            if (new FileInfo(path).Length == 0)
            {
                File.Delete(path);
                return;
            }

            // The file is deleted only after a successful run. A failed run leaves it in the spool
            // folder until CleanUpSpool finds it older than KeepFailed.
            var message = new AgentMessage
            {
                RecipePath = printer.Recipe,
                FileInputPaths = new List<string> { path },
                Completed = success => { if (success) TryDelete(path); }
            };

            // The application has already closed the job by the time it asks for the
            // next one, so this cannot be allowed to make it wait. Instead, one recipe
            // at a time.
            _ = Task.Run(async () =>
            {
                // The semaphore is released only when _enqueue returns, so later documents queue
                // here in order of arrival at WaitAsync and do not block the HTTP response.
                await _oneAtATime.WaitAsync();
                try { _enqueue(message); }
                catch (Exception ex) { Utils.LogError($"Virtual printer '{printer.Name}': {ex}"); }
                finally { _oneAtATime.Release(); }
            });
        }

        /// <summary>A raw print job has no file name, so the job name has to do.</summary>
        public static string FileName(string jobName, DateTime now)
        {
            // Example: @"C:\Docs\Report.PDF" becomes "C:/Docs/Report.PDF", then "Report.PDF", then
            // "Report", and the result is "Report.pdf". A null name is treated as empty.
            var name = (jobName ?? "").Trim();

            // A share path, or a driver reporting its input file
            name = name.Replace('\\', '/').TrimEnd('/');
            // The earlier TrimEnd means a trailing separator cannot leave an empty name. For
            // example, "docs/" gives "docs".
            if (name.Contains('/')) name = name[(name.LastIndexOf('/') + 1)..];

            // The extension is removed so that the fixed ".pdf" added at the end is not doubled.
            if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name = name[..^4];

            var invalid = Path.GetInvalidFileNameChars();
            // Characters invalid in a file name become '_'. Leading and trailing spaces and dots
            // are then trimmed, so a name like "..." becomes empty and falls back to the
            // timestamp.
            name = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
            // The trim after the cut removes a space left at position 120.
            if (name.Length > 120) name = name[..120].Trim();
            // The fallback uses the local print time to the minute, with dots in place of colons.
            if (name.Length == 0) name = $"Printed {now:yyyy-MM-dd HH.mm}";

            return name + ".pdf";
        }

        /// <summary>Two jobs with the same name must not overwrite one another.</summary>
        public static string UniquePath(string folder, string fileName)
        {
            var path = Path.Combine(folder, fileName);
            var name = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);

            // If "Report.pdf" exists, this tries "Report (2).pdf", then "Report (3).pdf", and so
            // on, returning the first name not on disk.
            for (var i = 2; File.Exists(path); i++) path = Path.Combine(folder, $"{name} ({i}){ext}");
            return path;
        }

        /// <summary>
        /// Deletes every file under the spool root whose last write is older than KeepFailed, in
        /// every printer folder, whatever its origin. Any error stops the scan silently.
        /// </summary>
        void CleanUpSpool()
        {
            try
            {
                if (!Directory.Exists(_spoolRoot)) return;
                foreach (var path in Directory.EnumerateFiles(_spoolRoot, "*", SearchOption.AllDirectories))
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > KeepFailed) TryDelete(path);
                }
            }
            catch (Exception) { } // Best effort
        }

        /// <summary>
        /// A file that is locked or already gone is simply left alone.
        /// </summary>
        static void TryDelete(string path)
        {
            try { File.Delete(path); } catch (Exception) { }
        }


        static IppWriter JobAttributes(IppWriter w, string uri, PrintJob job) => w
            .Group(IppTags.JobAttributesTag)
            .Integer("job-id", job.Id)
            .Text(IppTags.Uri, "job-uri", $"{uri}/job/{job.Id}")
            // The document is a file on this computer, so it has been accepted as soon as we have it
            
            .Enum("job-state", job.Completed ? IppJobState.Completed : IppJobState.Processing)
            .Keyword("job-state-reasons", job.Completed ? "job-completed-successfully" : "job-printing");


        /// <summary>
        /// These capabilities are fixed for every printer. Only the URI, the name and info taken
        /// from PrinterName, and the uuid vary. The eight operations listed are the ones
        /// HandleAsync answers. Copies are limited to 1 and only one-sided printing is offered. For
        /// printer-up-time, TickCount is cast to uint so a wrapped negative count still gives
        /// growing seconds, and the +1 keeps the value at least 1.
        /// </summary>
        static IppWriter PrinterAttributes(IppWriter w, PrinterConfig printer, string uri) => w
                    .Group(IppTags.PrinterAttributesTag)
                    .Text(IppTags.Uri, "printer-uri-supported", uri)
                    .Keyword("uri-security-supported", "none")
                    .Keyword("uri-authentication-supported", "none")

                    .Text(IppTags.Name, "printer-name", printer.PrinterName)
                    .Text(IppTags.Text, "printer-info", printer.PrinterName)
                    .Text(IppTags.Text, "printer-location", "This computer")
                    .Text(IppTags.Text, "printer-make-and-model", "Valbera Virtual Printer")
                    .Text(IppTags.Text, "printer-device-id", "MFG:Valbera;MDL:Virtual Printer;CMD:PDF;CLS:PRINTER;")
                    .Text(IppTags.Uri, "printer-uuid", "urn:uuid:" + Uuid(printer.Id))
                    .Text(IppTags.Uri, "printer-more-info", "https://valbera.example/virtual-printers/")

                    .Enum("printer-state", IppPrinterState.Idle)
                    .Keyword("printer-state-reasons", "none")
                    .Boolean("printer-is-accepting-jobs", true)
                    .Integer("queued-job-count", 0)
                    .Integer("printer-up-time", (int)((uint)Environment.TickCount / 1000 % int.MaxValue) + 1)

                    .Keyword("ipp-versions-supported", "1.1", "2.0")
                    .Keyword("ipp-features-supported", "ipp-everywhere")
                    .Enum("operations-supported",
                        IppOperation.PrintJob, IppOperation.ValidateJob, IppOperation.CreateJob,
                        IppOperation.SendDocument, IppOperation.CancelJob, IppOperation.GetJobAttributes,
                        IppOperation.GetJobs, IppOperation.GetPrinterAttributes)

                    .Text(IppTags.Charset, "charset-configured", "utf-8")
                    .Text(IppTags.Charset, "charset-supported", "utf-8")
                    .Text(IppTags.NaturalLanguage, "natural-language-configured", "en")
                    .Text(IppTags.NaturalLanguage, "generated-natural-language-supported", "en")

                    .Text(IppTags.MimeType, "document-format-default", "application/pdf")
                    .Text(IppTags.MimeType, "document-format-supported", "application/pdf", "application/octet-stream")
                    .Keyword("pdl-override-supported", "attempted")
                    .Keyword("compression-supported", "none")

                    .Boolean("color-supported", true)
                    .Keyword("print-color-mode-supported", "auto", "color", "monochrome")
                    .Keyword("print-color-mode-default", "auto")
                    .Keyword("sides-supported", "one-sided")
                    .Keyword("sides-default", "one-sided")

                    .Range("copies-supported", 1, 1)
                    .Integer("copies-default", 1)

                    .Keyword("media-supported",
                        "iso_a4_210x297mm", "na_letter_8.5x11in", "na_legal_8.5x14in",
                        "iso_a3_297x420mm", "iso_a5_148x210mm")
                    .Keyword("media-default", "iso_a4_210x297mm")
                    .Keyword("media-ready", "iso_a4_210x297mm", "na_letter_8.5x11in")
                    .Integer("media-bottom-margin-supported", 0)
                    .Integer("media-top-margin-supported", 0)
                    .Integer("media-left-margin-supported", 0)
                    .Integer("media-right-margin-supported", 0)
                    .Keyword("media-type-supported", "stationery")
                    .Keyword("media-source-supported", "auto")

                    .MediaCol("media-col-default", (21000, 29700))
                    .MediaCol("media-col-ready", (21000, 29700), (21590, 27940))
                    .MediaCol("media-col-database", (21000, 29700), (21590, 27940), (21590, 35560),
                        (29700, 42000), (14800, 21000))
                    .Keyword("media-col-supported", "media-size", "media-bottom-margin", "media-top-margin",
                        "media-left-margin", "media-right-margin", "media-source", "media-type")

                    .Enum("print-quality-supported", IppQuality.Normal, IppQuality.High)
                    .Enum("print-quality-default", IppQuality.Normal)
                    .Resolution("printer-resolution-supported", 600)
                    .Resolution("printer-resolution-default", 600)

                    .Enum("orientation-requested-supported", IppOrientation.Portrait, IppOrientation.Landscape)
                    .Enum("orientation-requested-default", IppOrientation.Portrait)

                    .Keyword("job-creation-attributes-supported",
                        "copies", "media", "media-col", "sides", "print-color-mode",
                        "print-quality", "orientation-requested", "printer-resolution")

                    .Keyword("which-jobs-supported", "completed", "not-completed")
                    .Boolean("multiple-document-jobs-supported", false)
                    .Integer("multiple-operation-time-out", 120)
                    .Range("job-name-supported-range", 1, 255)
                    .Keyword("printer-kind", "document");

        /// <summary>
        /// MD5 of the prefixed Id gives exactly the 16 bytes a Guid needs, so the same Id always
        /// yields the same uuid across restarts. Ids differing only in case give different uuids.
        /// </summary>
        static Guid Uuid(string id) => new(MD5.HashData(Encoding.UTF8.GetBytes("valbera-virtual-printer/" + id)));

        /// <summary>
        /// The monitor is disposed first to stop new Refresh calls. Setting _disposed under the
        /// lock means a Refresh already inside the lock finishes first, and any later one returns
        /// without reopening the server.
        /// </summary>
        public void Dispose()
        {
            _configMonitor?.Dispose();
            lock (this)
            {
                _disposed = true;
                _server?.Dispose();
                _server = null;
            }
        }


        /// <summary>
        /// A job record holding its id, printer and name. Completed is set by ReceiveAsync on one
        /// request and read by later requests.
        /// </summary>
        class PrintJob
        {
            public PrintJob(int id, PrinterConfig printer, string name)
            {
                Id = id;
                Printer = printer;
                Name = name;
            }

            public int Id { get; }
            public PrinterConfig Printer { get; }
            public string Name { get; }
            public bool Completed { get; set; }
        }
    }

    /// <summary>
    /// One printer entry from the XML. Id forms the URL path, PrinterName is what clients display,
    /// Name appears in error logs, and Recipe is the file passed on with each document.
    /// </summary>
    public class PrinterConfig
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string PrinterName { get; set; }
        public string Recipe { get; set; }


        /// <returns>The port to listen on (<c>0</c> if there are none), and the printers.</returns>
        public static (int Port, PrinterConfig[] Printers) ReadXml(string path)
        {
            // A missing file means no printers, which closes any open listener.
            if (!File.Exists(path)) return (0, Array.Empty<PrinterConfig>());

            try
            {
                var root = XElement.Load(path);
                // A missing or non-numeric Port becomes 0, which fails the range check below and
                // disables every printer.
                var port = int.TryParse(root.Attribute("Port")?.Value, out var p) ? p : 0;

                // Entries without an Id, or whose Recipe file does not exist, are dropped.
                // File.Exists returns false for a null path.
                var printers = root.Elements("Printer").Select(e => new PrinterConfig
                {
                    Id = e.Attribute("Id")?.Value,
                    Name = e.Attribute("Name")?.Value,
                    PrinterName = e.Attribute("PrinterName")?.Value,
                    Recipe = e.Attribute("Recipe")?.Value,
                })
                .Where(e => !string.IsNullOrEmpty(e.Id) && File.Exists(e.Recipe))
                .ToArray();

                // Example: Port="70000" returns port 0 with no printers, even when valid printers
                // are defined.
                return port is > 0 and < 65536 ? (port, printers) : (0, Array.Empty<PrinterConfig>());
            }
            catch (Exception) { }

            // Reached only after an XML load or parse error.
            return (0, Array.Empty<PrinterConfig>());
        }
    }
}
