using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Integration.Meta;
using Valbera.Integration.Utils;
using Valbera.Platform;                       // IVirtualPrinterService

namespace Valbera.Services
{
    /// <summary>
    /// A virtual printer is a system printer that runs a saved recipe on whatever is printed to it.
    /// Each printer is reached through an IPP URL on a loopback port served by the agent.
    ///
    /// A printer is addressed by its own id, and the configs live in printers.xml in our own data
    /// directory. Other processes may change that file, so it is read again before it is used.
    /// </summary>
    public class VirtualPrinterManager
    {
        /// <summary>
        /// Prefix of every printer name this class creates.
        /// </summary>
        public const string NamePrefix = "Valbera – ";

        private readonly IVirtualPrinterService _printerService;
        private readonly RecipeManager _recipeManager;
        private readonly IPlatformService _platformService;
        private readonly string _configPath;       // own data directory — not the shared registry
        private readonly string _spoolRoot;
        private int _port;

        public VirtualPrinterManager(IVirtualPrinterService printerService)
            : this(
                printerService,
                Splat.Locator.Current.GetService<RecipeManager>(),
                Splat.Locator.Current.GetService<IPlatformService>(),
                Path.Combine(IntegrationUtils.GetAppDataDirectory().FullName, "printers.xml"),
                Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Valbera", "printed"))
        { }

        public VirtualPrinterManager(
            IVirtualPrinterService printerService,
            RecipeManager recipeManager,
            IPlatformService platformService,
            string configPath,
            string spoolRoot)
        {
            _printerService = printerService;
            _recipeManager = recipeManager;
            _platformService = platformService;
            _configPath = configPath;
            _spoolRoot = spoolRoot;
            ReadXml();
        }

        // ---- names -----------------------------------------------------------

        public static string PrinterName(string name) => NamePrefix + name;

        /// <summary>A default printer name for a recipe: "Convert to Pdf" → "Print as PDF".</summary>
        public static string DefaultName(string recipeName)
        {
            // The pattern allows one optional word between "convert" and "to" and takes the single
            // word after "to": "Convert images to pdf" gives "pdf", while "Convert to Pdf files"
            // does not match and is only capitalized.
            var match = Regex.Match(recipeName ?? "", @"^\s*convert\s+(?:\S+\s+)?to\s+(\S+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                return StringUtils.Capitalize(recipeName);

            var format = match.Groups[1].Value;
            // A format found in the file type list, compared in lower case, is shown in upper case
            // ("Print as PDF"); any other word is only capitalized.
            return "Print as " + (FileTypes.List.Value.ContainsKey(format.ToLowerInvariant())
                ? format.ToUpperInvariant()
                : StringUtils.Capitalize(format));
        }

        public static string DefaultOutputDirectory(IPlatformService platformService, string name)
            => Path.Combine(platformService.GetDocumentsPath(), "Valbera", name);

        /// <summary>Null when the name is usable, otherwise the reason it isn't.</summary>
        public string ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Give the printer a name.";

            // Backslash, comma and exclamation mark are refused along with the characters a file
            // name cannot hold.
            if (name.IndexOfAny(new[] { '\\', ',', '!' }) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return "A printer name cannot hold \\ , ! or characters a file name cannot.";

            // The limit counts the prefix too, so the typed name can be a little shorter than 220
            // characters.
            if (PrinterName(name).Length > 220)
                return "That name is too long for a printer.";

            // A name is taken when a saved config has it, ignoring case, or when the printer
            // service already has a printer of that full name.
            if (_configs.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) || (_printerService?.Exists(PrinterName(name)) ?? false))
                return $"There is already a printer called '{PrinterName(name)}'.";

            return null;
        }

        /// <summary>
        /// True when a step of the recipe prints to one of these virtual printers, that is, when
        /// any of its parameter values holds the printer name prefix.
        /// </summary>
        public static bool PrintsToVirtualPrinter(Recipe recipe)
            => recipe.RecipeSequence.Any(step =>
                   (Dictionary<string, object>)step.Parameters != null
                && Values((Dictionary<string, object>)step.Parameters).Any(v => v?.Contains(NamePrefix, StringComparison.Ordinal) ?? false));

        /// <summary>
        /// Flattens nested dictionaries, parameter models and XML elements into their string
        /// values, so a printer name buried at any depth is still found.
        /// </summary>
        private static IEnumerable<string> Values(Dictionary<string, object> parameters)
            => parameters.Values.SelectMany(value => value switch
            {
                Dictionary<string, object> d => Values(d),
                ParameterModel p => Values((Dictionary<string, object>)p.Dictionary),
                XElement e => new[] { e.Value },
                _ => new[] { value?.ToString() },
            });

        // ---- create / remove -------------------------------------------------

        /// <summary>
        /// Saves the recipe, then installs a printer that runs it on whatever prints to it.
        /// Returns null on success, otherwise the reason — the printer is then not left behind.
        /// </summary>
        public async Task<string> CreatePrinterAsync(string name, string outputDirectory, Recipe recipe)
        {
            if (_printerService is null)
                return "Virtual printers are only available on Windows.";

            var error = ValidateName(name);
            if (error != null)
                return error;

            if (!recipe.IsExporter())
            {
                // Only a recipe that is not an exporter needs a folder for its output; an empty
                // one falls back to the Documents subfolder named after the printer.
                outputDirectory = string.IsNullOrWhiteSpace(outputDirectory) ? DefaultOutputDirectory(_platformService, name) : outputDirectory;
                Directory.CreateDirectory(outputDirectory);
                recipe.OutputDirectory = outputDirectory;
            }

            // The recipe is saved under the printer name, and the saved path becomes the config's
            // Recipe, which ReadXml needs to exist.
            recipe.Name = name;
            var recipePath = _recipeManager.SaveToApplicationData(recipe);
            // Reading again here keeps a printer added by another process from being lost when
            // WriteXml rewrites the file.
            ReadXml();                                                          // another process may have changed printers.xml
            if (_readFailed)
                return "The printer list could not be read. Try again.";

            // The port is chosen once and then kept in printers.xml, so every printer's URL shares
            // it.
            if (_port == 0)
                _port = FreeLoopbackPort();

            // The id is the first 8 hex digits of a new GUID; it names both the IPP path and the
            // spool folder.
            var config = new VirtualPrinterConfig
                    { Id = System.Guid.NewGuid().ToString("N")[..8], Name = name, PrinterName = PrinterName(name), Recipe = recipePath, OutputDirectory = recipe.IsExporter() ? null : outputDirectory };
            _configs.Add(config);
            // The config is written before the agent is started, so the agent can find it when it
            // serves the URL.
            WriteXml();

            _platformService.SetupAgent();

            var url = IppUrl(config);
            if (!await WaitForAgentAsync(url))
            {
                // Forget removes the config and its saved recipe, so a failed create leaves
                // nothing behind.
                Forget(config);
                return "The Valbera Agent did not start. Restart Valbera and try again.";
            }

            var warning = await _printerService.AddAsync(config.PrinterName, url, _printerService.CurrentUserSid(), true);
            if (warning != null)
            {
                Forget(config);
                return warning;
            }

            return null;
        }

        public async Task<string> RemovePrinterAsync(int index)
        {
            // The index refers to the list as it stands after this read.
            ReadXml();                                                           // another process may have renumbered or removed printers
            if (_readFailed)
                return "The printer list could not be read. Try again.";
            if (index < 0 || index >= _configs.Count)
                return null;

            var config = _configs[index];
            // Without a printer service only the config and files are removed.
            var error = _printerService is null ? null : await _printerService.RemoveAsync(new[] { config.PrinterName }, true);
            if (error != null)
                return error;

            Forget(config);

            // Leftover spool files are removed on a best-effort basis; a failure here does not
            // stop the removal.
            try { var spool = Path.Combine(_spoolRoot, config.Id); if (Directory.Exists(spool)) Directory.Delete(spool, true); } catch { }
            return null;
        }

        public VirtualPrinterConfig[] GetPrinters()
        {
            ReadXml();                                                           // other processes change this list
            return _configs.ToArray();
        }

        public string IppUrl(VirtualPrinterConfig config)
            => $"http://127.0.0.1:{_port}/ipp/{config.Id}";

        private void Forget(VirtualPrinterConfig config)
        {
            _configs.RemoveAll(c => c.Id == config.Id);
            WriteXml();
            try { if (File.Exists(config.Recipe)) File.Delete(config.Recipe); } catch { }
        }

        /// <summary>Polls the URL until the agent answers it, giving up after 40 attempts.</summary>
        private static async Task<bool> WaitForAgentAsync(string url)
        {
            // 40 attempts with a 2 second timeout and a 250 ms pause each wait at least 10 seconds
            // and at most about 90.
            using var http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(2) };
            for (var attempt = 0; attempt < 40; attempt++)
            {
                try { if ((await http.GetAsync(url)).IsSuccessStatusCode) return true; } catch { }
                await Task.Delay(250);
            }
            return false;
        }

        private static int FreeLoopbackPort()
        {
            // Port 0 lets the system pick a free port; it is released at once, so another program
            // could take it before the agent binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // ---- persistence -----------------------------------------------------

        private List<VirtualPrinterConfig> _configs = new List<VirtualPrinterConfig>();
        private bool _readFailed;

        private void ReadXml()
        {
            _readFailed = false;
            try
            {
                if (!File.Exists(_configPath))
                {
                    _configs = new List<VirtualPrinterConfig>();
                    return;
                }

                var document = XElement.Load(_configPath);
                // A missing or unreadable Port gives 0, so the next create picks a new port.
                _port = int.TryParse(document.Attribute("Port")?.Value, out var port) ? port : 0;

                _configs = document.Elements("Printer")
                    .Select(e => new VirtualPrinterConfig
                    {
                        Id = e.Attribute("Id")?.Value,
                        Name = e.Attribute("Name")?.Value,
                        PrinterName = e.Attribute("PrinterName")?.Value,
                        Recipe = e.Attribute("Recipe")?.Value,
                        OutputDirectory = e.Attribute("OutputDirectory")?.Value,
                    })
                    .Where(e => !string.IsNullOrEmpty(e.Id) && File.Exists(e.Recipe))
                    .ToList();
            }
            catch { _readFailed = true; /* keep what we had */ }
        }

        private void WriteXml()
        {
            var document = new XDocument(
                new XElement("Printers",
                    new XAttribute("Port", _port),
                    _configs.Select(e => new XElement("Printer",
                        new XAttribute("Id", e.Id),
                        new XAttribute("Name", e.Name ?? ""),
                        new XAttribute("PrinterName", e.PrinterName ?? ""),
                        new XAttribute("Recipe", e.Recipe),
                        e.OutputDirectory != null ? new XAttribute("OutputDirectory", e.OutputDirectory) : null))));

            Directory.CreateDirectory(Path.GetDirectoryName(_configPath));
            // The XML is built in memory first, so a failure while saving does not leave the file
            // half written.
            using var memory = new MemoryStream();
            document.Save(memory);
            File.WriteAllBytes(_configPath, memory.ToArray());
        }
    }

    public class VirtualPrinterConfig
    {
        public string Id { get; set; }
        public string Name { get; set; }        // what the user typed, without the prefix
        public string PrinterName { get; set; }  // what Windows shows
        public string Recipe { get; set; }       // path of the saved recipe
        public string OutputDirectory { get; set; }
    }
}
