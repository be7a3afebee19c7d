/*
 * Virtual defaults a skill overrides as needed: Run fails unless overridden, and HasPreview
 * follows from whether the instance implements ISkillWithPreview, so no override is needed for it.
 */
using Valbera.Integration.Exceptions;

namespace Valbera.Integration;

/// <summary>
/// The base of every skill. Defaults: no validation errors, nothing to prepare, one job of
/// consumption per file and no credit multiplier.
/// </summary>
public abstract class AbstractSkill
{
    public virtual Task<SkillResult> Run(SkillRequest request, IRunArguments runArguments)
    {
        // The skill's runtime type name goes into the message, so the failure names the subclass
        // that lacks a Run override.
        throw new NotSupportedException(GetType().Name + " does not run by itself.");
    }

    public virtual Task<List<ParameterValidationError>> Validate(ParameterModel model, IEnumerable<FileInput> inputFiles)
    {
        return Task.FromResult(new List<ParameterValidationError>());
    }

    public virtual Task PrepareDefaults(ParameterModel model, IEnumerable<FileInput>? inputFiles)
    {
        return Task.CompletedTask;
    }

    public virtual Task PrepareResources(CancellationToken ct, IProgress<int> progress = null)
    {
        return Task.CompletedTask;
    }

    public virtual Task<ConsumptionMeasurement> GetConsumptionUnits(FileInput inputFile, ParameterModel model, CancellationToken ct)
    {
        // With this default, a run over three input files measures three JOB units.
        return Task.FromResult(new ConsumptionMeasurement(1, ConsumptionUnitTypes.JOB));
    }

    public virtual Task<double> GetCreditMultiplier(ParameterModel model, CancellationToken ct)
    {
        return Task.FromResult(1.0d);
    }

    public virtual SkillType GetSkillType()
    {
        return SkillType.Converter;
    }

    public virtual bool HasPreview()
    {
        // SkillWithPreview overrides this to return true.
        return this is Preview.ISkillWithPreview;
    }
}
