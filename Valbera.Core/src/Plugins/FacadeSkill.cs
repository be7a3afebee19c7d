/*
 * Puts several skill manifests behind one skill. Validation, consumption and credit-multiplier
 * queries are answered by the first manifest's skill, which is resolved with no cancellation and
 * no progress reporter. Resource preparation resolves the skill of every manifest and then
 * prepares each of them. An empty manifest array makes every query throw from First().
 */
using Valbera.Integration;
using Valbera.Integration.Exceptions;
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration.Meta;

namespace Valbera.Core.Plugins;

public class FacadeSkill : AbstractSkill
{
    public FacadeSkill(AbstractSkillManifest[] manifests)
    {
        Manifests = manifests;
    }

    private AbstractSkillManifest[] Manifests { get; set; }

    public override async Task<List<ParameterValidationError>> Validate(ParameterModel model, IEnumerable<FileInput> inputFiles)
    {
        return await (await Manifests.First().GetSkill(CancellationToken.None, null)).Validate(model, inputFiles);
    }

    public override async Task PrepareResources(CancellationToken ct, IProgress<int> progress)
    {
        var skills = new List<AbstractSkill>();
        // Select is lazy, so each GetSkill call starts only after the previous one has been
        // awaited. The skills are resolved one after another, in manifest order.
        foreach (var task in Manifests.Select(e => e.GetSkill(ct, progress)))
        {
            skills.Add(await task);
        }

        // Preparation begins only after all skills have been resolved, and it also runs one skill
        // at a time.
        foreach (var skill in skills)
        {
            await skill.PrepareResources(ct, progress);
        }
    }

    public override async Task<ConsumptionMeasurement> GetConsumptionUnits(FileInput inputFile, ParameterModel model, CancellationToken ct)
    {
        return await (await Manifests.First().GetSkill(CancellationToken.None, null)).GetConsumptionUnits(inputFile, model, ct);
    }

    public override async Task<double> GetCreditMultiplier(ParameterModel model, CancellationToken ct)
    {
        return await (await Manifests.First().GetSkill(CancellationToken.None, null)).GetCreditMultiplier(model, ct);
    }

    public override bool HasPreview()
    {
        return false;
    }
}
