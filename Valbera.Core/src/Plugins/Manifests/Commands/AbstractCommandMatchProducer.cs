using System.Xml.Linq;
using Valbera.Integration.Utils;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Commands;

/// <summary>
/// Produces the command matches of one element of a manifest's Commands. The matches are
/// generated on request, so they see the manifest after it has finished loading.
/// </summary>
public abstract class AbstractCommandMatchProducer
{
    protected AbstractCommandMatchProducer(XElement xElement, AbstractSkillManifest manifest, string defaultSubcommand)
    {
        Manifest = manifest;
        Subcommand = xElement.Attribute("Subcommand")?.Value ?? defaultSubcommand;
        Weight = xElement.Attribute("Weight") is { } weight ? ManifestUtils.ParseWeight(weight.Value) : null;
        IsPresentation = !bool.TryParse(xElement.Attribute("IsPresentation")?.Value, out var isPresentation) || isPresentation;
        // "Model.X" attributes are the parameter values the command sets: "Model.Quality" gives
        // Quality.
        var options = xElement.Attributes()
            .Where(e => e.Name.LocalName.StartsWith("Model."))
            .ToDictionary(e => e.Name.LocalName.Substring(6), e => (object)e.Value);
        Options = options.Count > 0 ? options : null;
    }

    protected AbstractSkillManifest Manifest { get; }

    protected string Subcommand { get; }

    protected int? Weight { get; }

    protected bool IsPresentation { get; }

    protected Dictionary<string, object> Options { get; }

    public abstract IEnumerable<CommandMatch> Generate();

    protected CommandMatch Create(string match, string toFileType, Dictionary<string, object> options)
    {
        return new CommandMatch
        {
            Match = match.Trim().ToLower(),
            Subcommand = Subcommand,
            SkillId = Manifest.FullId,
            Weight = Weight ?? Manifest.DefaultCommandWeight,
            Category = Manifest.Category,
            ToFileType = toFileType ?? Manifest.Produces,
            Options = options,
            IsPresentation = IsPresentation,
            IsRecipe = Manifest is SequenceSkillManifest { IsRecipe: true },
        };
    }
}

/// <summary>
/// &lt;Command&gt;resize image&lt;/Command&gt;: one command, as written.
/// </summary>
public class CommandProducer(XElement xElement, AbstractSkillManifest manifest, string defaultSubcommand)
    : AbstractCommandMatchProducer(xElement, manifest, defaultSubcommand)
{
    private readonly string _command = xElement.Value;

    public override IEnumerable<CommandMatch> Generate()
    {
        yield return Create(_command, null, Options);
    }
}

/// <summary>
/// &lt;ConvertPattern Extension="png"/&gt;: the command "convert to png". The extension is also the
/// Extension option the command sets, unless a Model.Extension attribute says otherwise. Several
/// extensions may be given, separated by ';'.
/// </summary>
public class ConvertPatternProducer(XElement xElement, AbstractSkillManifest manifest, string defaultSubcommand)
    : AbstractCommandMatchProducer(xElement, manifest, defaultSubcommand)
{
    private readonly string[] _extensions = (xElement.Attribute("Extension")?.Value ?? "")
        .Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public override IEnumerable<CommandMatch> Generate()
    {
        foreach (var extension in _extensions)
        {
            var options = new Dictionary<string, object> { ["Extension"] = extension.ToLower() };
            foreach (var option in Options ?? [])
                options[option.Key] = option.Value;

            yield return Create("convert to " + extension, extension.ToLower(), options);
        }
    }
}
