namespace Valbera.Integration;

/// <summary>
/// The outcome of one skill run.
/// </summary>
public class SkillResult
{
    public List<FileOutput> Output { get; set; } = new();

    public ParameterModel Model { get; set; }

    public bool IsAborted { get; set; }

    public CloudSkillResultData? CloudSkillData { get; set; }

    public static SkillResult CreateAbortedResult()
    {
        return new SkillResult { IsAborted = true };
    }
}
