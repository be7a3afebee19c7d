using Valbera.Core.Recipes;
using Valbera.Core.Telemetry;

namespace Valbera.Core.Plugins;

/// <summary>
/// No blueprint, or no usable skill in it, for a command on some file types.
/// </summary>
public class BlueprintException : Exception
{
    public BlueprintException() : this(null, null, BlueprintExceptionType.NoAlternativesForPlatform)
    {
    }

    public BlueprintException(string message, BlueprintExceptionType type, Exception innerException = null) : base(message, innerException)
    {
        Type = type;
    }

    public BlueprintException(Recipe recipe, string[] fileTypeIds, BlueprintExceptionType type, string message = null, Exception innerException = null)
        : base(message ?? "", innerException)
    {
        Type = type;
        FileTypeIds = fileTypeIds ?? [];
        RequestedCommand = recipe?.Command;
        Command = recipe?.Command ?? recipe?.Name;
    }

    public BlueprintExceptionType Type { get; }

    public string[] FileTypeIds { get; } = [];

    /// <summary>
    /// The command of the recipe, or its name when it has several steps.
    /// </summary>
    public string Command { get; }

    /// <summary>
    /// The command the user asked for, when the recipe is a single command.
    /// </summary>
    public string RequestedCommand { get; }

    /// <summary>
    /// True when no skill at all accepts the files; false when one does but not on this platform.
    /// </summary>
    public bool NoSkillAccepts { get; private init; } = true;

    /// <summary>
    /// The blueprint held no alternative usable here. NoSkillAccepts tells whether the blueprint
    /// had any alternative at all (for another platform) that accepts the files.
    /// </summary>
    public static BlueprintException NoAlternatives(Recipe recipe, string[] fileTypeIds, Blueprint blueprint)
    {
        var anyAccepts = blueprint?.Alternatives.Any(e =>
            blueprint.GetManifest(e.FullId) is { } manifest && (fileTypeIds ?? []).All(manifest.AcceptsFileType)) == true;

        return new BlueprintException(recipe, fileTypeIds, BlueprintExceptionType.NoAlternativesForPlatform)
        {
            NoSkillAccepts = !anyAccepts
        };
    }

    public string MessageForUser(string command = null)
    {
        command ??= Command ?? RequestedCommand;
        var files = FileTypeIds.Length > 0 ? string.Join(", ", FileTypeIds) + " files" : "these files";
        return Type switch
        {
            BlueprintExceptionType.NoAlternativesForPlatform when !NoSkillAccepts => $"'{command}' for {files} is not available on this platform yet.",
            BlueprintExceptionType.ServiceUnavailable or BlueprintExceptionType.ServerError => "Valbera's skill service did not answer.",
            BlueprintExceptionType.PluginNotInstalled => $"The skill for '{command}' is not installed.",
            _ => $"Valbera can't '{command}' {files} yet."
        };
    }

    /// <summary>
    /// Faults of the service or of a blueprint are reported as errors; a command that no skill
    /// answers is only counted.
    /// </summary>
    public void ReportOrTrack(ITelemetryService telemetryService)
    {
        if (Type is BlueprintExceptionType.ServerError or BlueprintExceptionType.InvalidBlueprint)
        {
            ErrorReporter.Report(this).Submit();
            return;
        }

        telemetryService?.TrackEvent("no_alternatives", TelemetryCategory.Usage, new Dictionary<string, string>
        {
            ["type"] = Type.ToString(),
            ["command"] = Command ?? "",
            ["file_types"] = string.Join(";", FileTypeIds),
        });
    }
}
