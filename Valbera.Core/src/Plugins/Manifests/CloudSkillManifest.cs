/*
 * Builds a skill exactly as an assembly skill manifest does, then wraps the result in a
 * `CloudSkill`. The platform passed to the base is fixed to `Platform.Any`, whatever the caller's
 * defaults, and any load failure from the base propagates unchanged.
 */
using System.Xml.Linq;
using Valbera.Core.Recipes;
using Valbera.Integration;

namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// Cloud skill manifest
/// </summary>
public class CloudSkillManifest : AssemblySkillManifest
{
    public CloudSkillManifest(XElement xmlDefinition, string manifestId, string version, int defaultManifestWeight,
        string defaultManifestCategory, string defaultRequireClientVersion, bool defaultIsPriced,
        Blueprint blueprint) : base(xmlDefinition, manifestId, version, defaultManifestWeight, defaultManifestCategory,
        defaultRequireClientVersion, Platform.Any, defaultIsPriced, blueprint: blueprint)
    {
    }

    /// <summary>
    /// Get skill
    /// </summary>
    /// <returns></returns>
    public override async Task<AbstractSkill> GetSkill(CancellationToken ct, IProgress<int>? progress)
    {
        return await Task.FromResult(new CloudSkill(await base.GetSkill(ct, progress)));
    }
}
