/*
 * Exposes an options manifest as a skill with no checks or setup: validation reports no errors,
 * resource preparation completes at once, and no preview exists.
 */
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration;
using Valbera.Integration.Exceptions;

namespace Valbera.Core.Plugins;

public class OptionsSkill : AbstractSkill
{
    public OptionsSkill(OptionsSkillManifest manifest)
    {
        Manifest = manifest;
    }

    private OptionsSkillManifest Manifest { get; set; }

    public override Task<List<ParameterValidationError>> Validate(ParameterModel model, IEnumerable<FileInput> inputFiles)
    {
        // An empty list means every model and file set passes.
        return Task.FromResult(new List<ParameterValidationError>());
    }

    public override Task PrepareResources(CancellationToken ct, IProgress<int> progress)
    {
        return Task.CompletedTask;
    }

    public override bool HasPreview()
    {
        return false;
    }
}
