namespace Valbera.Integration;

/// <summary>
/// What a skill is asked to do in one run: its inputs, parameters and the session it runs in.
/// </summary>
public class SkillRequest
{
    public List<FileInput> Input { get; set; } = new();

    /// <summary>
    /// The parameter values, a ParameterModel; dynamic so that a skill can read a parameter as a
    /// member (request.Model.Extension), which throws when the parameter is not set.
    /// </summary>
    public dynamic Model { get; set; }

    public string ClientVersion { get; set; }

    public Guid ActivationId { get; set; }

    public Guid SessionId { get; set; }

    public int Order { get; set; }

    public string SolutionId { get; set; }

    public string SkillId { get; set; }

    public int NodeId { get; set; }

    /// <summary>
    /// A copy with its own input list and parameter model.
    /// </summary>
    public SkillRequest Clone()
    {
        var clone = (SkillRequest)MemberwiseClone();
        clone.Input = Input?.ToList();
        clone.Model = ((ParameterModel)Model)?.Clone();
        return clone;
    }
}
