using Valbera.Core.Agents;
using Valbera.Core.Recipes;

namespace Valbera.CLI;

/// <summary>
/// The conversion's arguments, as <see cref="ConvertCommand.Bind"/> reads them off the command line. The
/// controller, the runner and the alerts all read the run's choices from here.
/// </summary>
public sealed class CliArguments
{
    /// <summary>-i: files, folders and patterns, absolute or relative to <see cref="WorkingDirectory"/>.</summary>
    public string[] InputPaths { get; set; }

    /// <summary>-r: patterns and folders include subfolders.</summary>
    public bool InputRecursive { get; set; }

    public string WorkingDirectory { get; set; }

    /// <summary>The recipe to run: a recipe file, or the one step that -c names.</summary>
    public Recipe Recipe { get; set; }

    public LogLevel LogLevel { get; set; }

    public string MetaUrl { get; set; }

    /// <summary>--load: a plugin to load from this computer instead of the plugin feed.</summary>
    public string LocalPluginName { get; set; }

    public CloudPolicy CloudPolicy { get; set; }

    /// <summary>The run serves a tool call of <c>lordaza mcp</c>.</summary>
    public bool OnMcpSurface { get; set; }

    public bool PressAnyKeyToContinue { get; set; }

    public bool DebuggerAttach { get; set; }

    public bool SuppressUpdates { get; set; }

    /// <summary>--blueprint: a blueprint file to run instead of asking the meta service.</summary>
    public string BlueprintPath { get; set; }

    /// <summary>--json: the result is one JSON document on stdout.</summary>
    public bool Json { get; set; }

    /// <summary>--progress json: NDJSON progress events on stderr.</summary>
    public bool ProgressJson { get; set; }

    public bool DryRun { get; set; }

    public TimeSpan? Timeout { get; set; }

    /// <summary>The --output-dir folder, created before a real run; null without --output-dir.</summary>
    public string OutputDirectoryToCreate { get; set; }

    public List<string> UnmatchedTokens { get; set; }

    /// <summary>The skill parameters given as --Name value, for the parameter check's messages.</summary>
    public List<string> FlagParameterNames { get; set; }

    /// <summary>The parameters came from the command line (-c), not from a recipe file.</summary>
    public bool ParametersFromCommandLine { get; set; }

    /// <summary>The agent running this command, if any.</summary>
    public AgentIdentity Agent { get; set; }

    /// <summary>
    /// No progress bars: stdout carries a document (--json, headless) or stderr the progress events.
    /// </summary>
    public bool HideProgressBars => Json || ProgressJson || LogLevel == LogLevel.Headless;
}
