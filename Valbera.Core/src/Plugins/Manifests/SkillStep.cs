using System.Xml.Linq;

namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// One step of a sequence manifest, with the parameter values it sets.
/// </summary>
public class SequenceStep
{
    public Dictionary<string, object> ParameterDefaults { get; set; } = new();
}

/// <summary>
/// A sequence step that runs a skill, named by its ids or found by its command.
/// </summary>
public class SkillStep : SequenceStep
{
    public string[] SkillIds { get; set; } = [];
    public string Command { get; set; }
    public string Subcommand { get; set; }
    public bool IsSelected { get; set; }
    public bool HideNotice { get; set; }
    public bool HideHelp { get; set; }
    public string Category { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Help { get; set; }
    public string ToFileType { get; set; }

    /// <summary>
    /// &lt;Command SkillId="..." Subcommand="..." Model.X="..."&gt;convert to txt&lt;/Command&gt;, or
    /// &lt;Skill Id="..."/&gt;. "Model.X" attributes and elements are the step's parameter values.
    /// </summary>
    public static SkillStep FromXml(XElement xStep)
    {
        string Attr(string name) => xStep.Attribute(name)?.Value;
        bool Bool(string name) => bool.TryParse(Attr(name), out var value) && value;

        var defaults = xStep.Attributes().Where(e => e.Name.LocalName.StartsWith("Model."))
            .Select(e => (e.Name.LocalName.Substring(6), (object)e.Value))
            .Concat(xStep.Elements().Where(e => e.Name.LocalName.StartsWith("Model."))
                .Select(e => (e.Name.LocalName.Substring(6), (object)e.Value)));

        var step = new SkillStep
        {
            SkillIds = (Attr("SkillId") ?? (xStep.Name.LocalName == "Skill" ? Attr("Id") : null) ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Command = xStep.Name.LocalName == "Command" ? xStep.Nodes().OfType<XText>().Select(e => e.Value).FirstOrDefault()?.Trim() : Attr("Command"),
            Subcommand = Attr("Subcommand"),
            IsSelected = Bool("IsSelected"),
            HideNotice = Bool("HideNotice"),
            HideHelp = Bool("HideHelp"),
            Category = Attr("Category"),
            Title = Attr("Title"),
            Description = Attr("Description"),
            Help = Attr("Help"),
            ToFileType = Attr("ToFileType"),
        };
        foreach (var (key, value) in defaults)
            step.ParameterDefaults[key] = value;

        return step;
    }
}
