/*
 * Reads a list of steps from XML, and on first use resolves each step through the blueprint to a
 * manifest plus its parameter values. LoadConfig must have filled SequenceSteps before
 * SequenceManifests is first read, because ResolveSequence walks those steps. The Lazy keeps the
 * resolved array for GetSkill and for the cloud, AI and priced checks. During resolution, file
 * types pass down the chain, so each step is looked up against the types the step before it
 * produces.
 */
using System.Xml.Linq;
using Valbera.Integration;
using Valbera.Integration.Meta;

namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// A skill that runs other skills one after the other, each on the previous one's output:
/// &lt;SequenceSkill&gt;&lt;Sequence&gt;&lt;Command&gt;convert to txt&lt;/Command&gt;...&lt;/Sequence&gt;. A
/// recipe (IsRecipe, or a plugin named "Recipe") is opened as its steps.
/// </summary>
public class SequenceSkillManifest : AbstractSkillManifest
{
    public SequenceSkillManifest(XElement xmlDefinition, string pluginId, string pluginVersion, int defaultManifestWeight,
        string defaultManifestCategory, string defaultRequireClientVersion, Platform defaultPlatform, bool defaultIsPriced,
        Blueprint blueprint) : base(xmlDefinition, pluginId, pluginVersion, defaultManifestWeight, defaultManifestCategory,
        defaultRequireClientVersion, defaultPlatform, defaultIsPriced, blueprint)
    {
        // Resolution is deferred until a skill or one of the flags is asked for, so blueprint
        // errors surface at that first access.
        SequenceManifests = new(ResolveSequence);
    }

    public bool IsRecipe { get; set; }

    public SequenceStep[] SequenceSteps { get; set; }

    /// <summary>
    /// The manifest each step runs, with the step's parameter values, resolved through the
    /// blueprint on first use.
    /// </summary>
    public Lazy<(AbstractSkillManifest Manifest, Dictionary<string, object> Defaults)[]> SequenceManifests { get; }

    public override void LoadConfig(XElement xmlDefinition)
    {
        base.LoadConfig(xmlDefinition);
        // A missing or unparsable attribute gives false.
        IsRecipe = bool.TryParse(xmlDefinition.Attribute("IsRecipe")?.Value, out var isRecipe) && isRecipe;
        // Elements other than Command or Skill become plain SequenceStep objects, which
        // ResolveSequence rejects with NotSupportedException.
        SequenceSteps = (xmlDefinition.Element("Sequence")?.Elements() ?? [])
            .Select(e => e.Name.LocalName is "Command" or "Skill" ? SkillStep.FromXml(e) : new SequenceStep())
            .ToArray();
    }

    public override Task<AbstractSkill> GetSkill(CancellationToken ct, IProgress<int> progress = null)
    {
        return Task.FromResult<AbstractSkill>(new SequenceSkill(SequenceManifests.Value.Select(e => (e.Manifest, e.Defaults)).ToArray()));
    }

    /// <summary>
    /// This check and the two below it force resolution. The sequence counts as cloud, AI or priced
    /// if it or any resolved step does.
    /// </summary>
    public override bool GetIsCloudSkill() => base.GetIsCloudSkill() || SequenceManifests.Value.Any(e => e.Manifest.GetIsCloudSkill());

    public override bool GetIsAi() => base.GetIsAi() || SequenceManifests.Value.Any(e => e.Manifest.GetIsAi());

    public override bool GetIsPriced() => base.GetIsPriced() || SequenceManifests.Value.Any(e => e.Manifest.GetIsPriced());

    private (AbstractSkillManifest Manifest, Dictionary<string, object> Defaults)[] ResolveSequence()
    {
        if (Blueprint == null)
            throw new InvalidOperationException($"Sequence {FullId} has no blueprint to find its steps in.");

        // The first step takes what the sequence accepts; each later one what the step before it
        // produces.
        string[] inputTypes = FileTypes.List.Value.Keys.Where(AcceptsFileType).ToArray();
        var result = new List<(AbstractSkillManifest, Dictionary<string, object>)>();
        foreach (var step in SequenceSteps)
        {
            if (step is not SkillStep skillStep)
                throw new NotSupportedException($"Sequence {FullId} holds a step that is not a skill.");

            // A step without ids is matched by its command against the current input types. The id
            // that is found is written back into the step.
            if (skillStep.SkillIds.Length == 0)
            {
                var found = Blueprint.FindSkillId(skillStep.Command, inputTypes)
                            ?? throw new BlueprintException($"No skill for '{skillStep.Command}' in sequence {FullId}.", BlueprintExceptionType.InvalidBlueprint);
                skillStep.SkillIds = [found];
            }

            // Only the first id of a step is used.
            var manifest = Blueprint.GetManifest(skillStep.SkillIds[0])
                           ?? throw new BlueprintException($"Can't find '{skillStep.SkillIds[0]}' skill.", BlueprintExceptionType.InvalidBlueprint);
            // The command match's options form the base values, and the step's own
            // ParameterDefaults override them on equal keys. For example, options {quality: 80}
            // with Model.quality="90" on the step give quality "90".
            var defaults = new Dictionary<string, object>(manifest.GetCommandMatch(skillStep.Command?.ToLower(), null)?.Options ?? []);
            foreach (var (key, value) in skillStep.ParameterDefaults)
                defaults[key] = value;

            result.Add((manifest, defaults));
            // The types this step produces, computed with its parameter values, become the input
            // types of the next step.
            inputTypes = manifest.GetProduces(inputTypes, new ParameterModel(defaults));
        }

        return result.ToArray();
    }
}
