namespace Valbera.Integration;

/// <summary>
/// The outcome of one skill run.
/// </summary>
public class SkillResult
{
    public List<FileOutput> Output { get; set; } = new();

    public ParameterModel Model { get; set; }

    public bool Aborted { get; set; }

    /// <summary>
    /// The run handed the work on and waits for it to come back (nothing to save yet).
    /// </summary>
    public bool Waiting { get; set; }

    public bool Failed { get; set; }

    public OutputDisplayTypes OutputDisplayType { get; set; }

    /// <summary>
    /// The text shown for a result displayed as a label or message.
    /// </summary>
    public string? OutputLabel { get; set; }

    public CloudSkillResultData? CloudSkillData { get; set; }

    public static SkillResult CreateAbortedResult()
    {
        return new SkillResult { Aborted = true };
    }
}
