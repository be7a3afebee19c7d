using System.Diagnostics;
using System.Xml.Linq;

namespace JalreTix
{
    /// <summary>
    /// Runs one message's recipe through the CLI and reads the Jobs document it writes on
    /// standard output with "--loglevel Headless".
    /// </summary>
    public class Executor
    {
        /// <summary>
        /// The CLI beside the agent, or the one VALBERA_CLI names; a .dll is run with dotnet.
        /// </summary>
        public static string CliPath { get; set; } = Environment.GetEnvironmentVariable("VALBERA_CLI") is { Length: > 0 } path
            ? path
            : Path.Combine(Utils.GetCliDirectory(), OperatingSystem.IsWindows() ? "LordaZa.exe" : "LordaZa");

        /// <summary>
        /// True when the CLI ends with code 0 and reports its jobs. Every outcome, a CLI that cannot
        /// be started included, ends in a toast.
        /// </summary>
        public async Task<bool> ExecuteAsync(AgentMessage message, IToasterManager toasterManager)
        {
            var recipeName = Utils.GetRecipeName(message.RecipePath) ?? Path.GetFileNameWithoutExtension(message.RecipePath);
            toasterManager.StartedToaster(recipeName, message.FileInputPaths);

            try
            {
                var arguments = "--recipe " + Quote(message.RecipePath) + " -i "
                    + string.Join(" ", message.FileInputPaths.Select(Quote)) + " --loglevel Headless";
                var (exitCode, output, error) = await RunAsync(arguments);

                var results = ReadResults(output);
                if (exitCode == 0 && results.Count > 0)
                {
                    toasterManager.FinishedToaster(recipeName, results);
                    return true;
                }

                // The first job's error, else the CLI's error message (its first line; a hint and next step follow)
                var reason = results.Select(r => r.ExceptionMessage).FirstOrDefault(m => !string.IsNullOrEmpty(m))
                    ?? FirstLine(error) ?? LastLine(output) ?? $"The CLI ended with code {exitCode}.";
                Utils.LogError($"Recipe '{recipeName}': {reason}");
                toasterManager.FailedToaster(recipeName, reason);
            }
            catch (Exception ex)
            {
                Utils.LogError($"Could not run the CLI '{CliPath}': {ex.Message}");
                toasterManager.FailedToaster(recipeName, ex.Message);
            }
            return false;
        }

        static async Task<(int ExitCode, string Output, string Error)> RunAsync(string arguments)
        {
            var dll = CliPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            var info = new ProcessStartInfo(dll ? "dotnet" : CliPath, dll ? Quote(CliPath) + " " + arguments : arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using var process = Process.Start(info);
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await Task.Run(() => process.WaitForExit());
            return (process.ExitCode, await output, await error);
        }

        /// <summary>The jobs from the line holding the CLI's Jobs document; none when there is no such line.</summary>
        internal static List<CliJobResult> ReadResults(string output)
        {
            var line = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("<Jobs"));
            if (line == null) return new List<CliJobResult>();

            return XElement.Parse(line).Elements("Job").Select(e => new CliJobResult
            {
                Order = (int?)e.Attribute("Order") ?? 0,
                State = Enum.TryParse<JobStates>((string)e.Attribute("State"), out var state) ? state : JobStates.Unknown,
                ExceptionMessage = (string)e.Attribute("ExceptionMessage"),
                InputFiles = e.Element("InputFiles")?.Elements("File").Select(f => f.Value).ToList() ?? new List<string>(),
                OutputFiles = e.Element("OutputFiles")?.Elements("File").Select(f => f.Value).ToList() ?? new List<string>(),
                OutputLabel = (string)e.Element("OutputLabel"),
                OutputDisplayType = Enum.TryParse<OutputDisplayTypes>((string)e.Element("OutputDisplayType"), out var type) ? type : OutputDisplayTypes.OutputFiles,
            }).ToList();
        }

        static string FirstLine(string text) =>
            text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);

        static string LastLine(string text) =>
            text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);

        static string Quote(string value) => "\"" + value + "\"";
    }
}
