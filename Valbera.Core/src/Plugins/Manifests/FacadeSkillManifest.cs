using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Integration.Utils;

namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// FacadeSkillManifest is used to call other skills, similar to a package.
/// </summary>
public class FacadeSkillManifest : AbstractSkillManifest
{
    /// <summary>
    /// Resolved lazily because the referenced manifests may not yet be registered in the blueprint
    /// at construction time.
    /// </summary>
    public Lazy<AbstractSkillManifest[]> Manifests { get; set; }

    private readonly Dictionary<string, object>? _parameterDefaults;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="skillIds"></param>
    /// <param name="blueprint"></param>
    public FacadeSkillManifest(string[] skillIds, Blueprint? blueprint, Dictionary<string, object>? parameterDefaults) :
        base(null, "Facade", null,
            0, null, null, Platform.Any, false, blueprint: blueprint)
    {
        _parameterDefaults = parameterDefaults;
        // Throws when the Lazy is first read if blueprint or GetManifest is null.
        this.Manifests = new Lazy<AbstractSkillManifest[]>(() => skillIds.Select(e => blueprint!.GetManifest!(e))
            .ToArray());
    }

    /// <summary>
    /// Get skill
    /// </summary>
    public override Task<AbstractSkill> GetSkill(CancellationToken _, IProgress<int>? __)
    {
        return Task.FromResult<AbstractSkill>(new FacadeSkill(Manifests.Value));
    }

    /// <summary>
    /// Gets if export skill
    /// </summary>
    public override bool GetIsExportSkill()
    {
        return Manifests.Value.Any(manifest => manifest?.GetIsExportSkill() == true);
    }

    /// <summary>
    /// Gets if cloud skill
    /// </summary>
    public override bool GetIsCloudSkill()
    {
        return Manifests.Value.Any(manifest => manifest.GetIsCloudSkill());
    }

    /// <summary>
    /// Gets is AI
    /// </summary>
    public override bool GetIsAi()
    {
        return Manifests.Value.Any(manifest => manifest.GetIsAi());
    }

    /// <summary>
    /// Gets is priced
    /// </summary>
    public override bool GetIsPriced()
    {
        return Manifests.Value.Any(manifest => manifest.GetIsPriced());
    }

    /// <summary>
    /// Gets platform
    /// </summary>
    public override Platform GetPlatform()
    {
        return PlatformHelper.Intersection(Manifests.Value.Select(manifest => manifest.GetPlatform()));
    }

    /// <summary>
    /// Gets concurrent jobs
    /// </summary>
    public override int? GetConcurrentJobs()
    {
        // The most restrictive limit wins, and the result is null when no manifest sets one.
        return Manifests.Value.Select(manifest => manifest.GetConcurrentJobs()).Where(e => e != null).Min();
    }

    /// <summary>
    /// Gets cardinality
    /// </summary>
    public override Cardinality GetCardinality(ParameterModel parameterModel)
    {
        // Only the first manifest decides the cardinality, using the facade defaults that the
        // model does not already set.
        return Manifests.Value.First().GetCardinality(parameterModel.Clone().Apply(_parameterDefaults, false));
    }

    /// <summary>
    /// Divides request based on file inputs supported by each skill
    /// </summary>
    /// <param name="request"></param>
    /// <param name="step"></param>
    /// <returns></returns>
    public (AbstractSkillManifest manifest, SkillRequest skillRequest)[] Divide(SkillRequest request, RecipeStep step)
    {
        // A file accepted by several manifests is sent to each of them, and manifests that accept
        // no input files are dropped.
        return Manifests.Value
            .Select(e => (manifest: e, fileInputs: request.Input.Where(f => e.AcceptsFileType(f.FileTypeId)).ToList()))
            .Where(x => x.fileInputs.Any())
            .Select(x => (x.manifest, CreateSkillRequest(x.fileInputs, x.manifest)))
            .ToArray();

        SkillRequest CreateSkillRequest(IEnumerable<FileInput> fileInputs, AbstractSkillManifest manifest)
        {
            var newRequest = request.Clone();
            newRequest.Input = fileInputs.ToList();
            newRequest.Model = step.GetParameterModel(manifest.GetParameters());
            if (request.Model != null)
                newRequest.Model.Apply(((DynamicDictionary)request.Model).Dictionary, false);
            if (_parameterDefaults != null)
                newRequest.Model.Apply(_parameterDefaults, false);
            return newRequest;
        }
    }
}
