/*
 * Reads an options skill from its manifest element. The constructor passes every shared setting to
 * the base constructor, LoadConfig adds the list of options, and GetSkill wraps the manifest in an
 * OptionsSkill.
 */
using System.Xml.Linq;
using Valbera.Integration;

namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// A skill that runs nothing itself and offers the user a list of ways on (options), each a link
/// with parameters: &lt;OptionsSkill&gt;&lt;Options&gt;&lt;Option Title="..." Uri="..." Tags="a;b" Model.X="..."&gt;markdown&lt;/Option&gt;.
/// </summary>
public class OptionsSkillManifest : AbstractSkillManifest
{
    public OptionsSkillManifest(XElement xmlDefinition, string pluginId, string pluginVersion, int defaultManifestWeight,
        string defaultManifestCategory, string defaultRequireClientVersion, Platform defaultPlatform, bool defaultIsPriced,
        Blueprint blueprint) : base(xmlDefinition, pluginId, pluginVersion, defaultManifestWeight, defaultManifestCategory,
        defaultRequireClientVersion, defaultPlatform, defaultIsPriced, blueprint)
    {
        IsOptions = true;
    }

    public List<SkillOption> Options { get; set; }

    public override void LoadConfig(XElement xmlDefinition)
    {
        // The base configuration is read before the options. A missing Options element gives an
        // empty list, and a missing Title or Uri stays null.
        base.LoadConfig(xmlDefinition);
        // Tags="a; ;b" gives [a, b]. The markdown is the trimmed text of the element, and a
        // Model.Quality attribute becomes the parameter Quality.
        Options = (xmlDefinition.Element("Options")?.Elements("Option") ?? []).Select(e => new SkillOption
        {
            Title = e.Attribute("Title")?.Value,
            Uri = e.Attribute("Uri")?.Value,
            Tags = (e.Attribute("Tags")?.Value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            Markdown = e.Value.Trim(),
            Parameters = e.Attributes().Where(a => a.Name.LocalName.StartsWith("Model."))
                .ToDictionary(a => a.Name.LocalName.Substring(6), a => (object)a.Value),
        }).ToList();
    }

    public override Task<AbstractSkill> GetSkill(CancellationToken ct, IProgress<int> progress = null)
    {
        // Each call builds a new OptionsSkill over this manifest and returns it as an already
        // completed task.
        return Task.FromResult<AbstractSkill>(new OptionsSkill(this));
    }
}

/// <summary>
/// One option as read by LoadConfig; Parameters maps names without the "Model." prefix to their
/// string values.
/// </summary>
public class SkillOption
{
    public string Title { get; set; }
    public string Uri { get; set; }
    public List<string> Tags { get; set; }
    public string Markdown { get; set; }
    public Dictionary<string, object> Parameters { get; set; }
}
