/*
 * Bundles a job's input files with the skill manifest and cardinality it runs under; the
 * constructor sets all three, and they stay settable.
 */
using Valbera.Core.Plugins.Manifests;

namespace Valbera.Core;

public class SolutionJob
{
    public SolutionJob(IFileInputCollection inputFiles, AbstractSkillManifest manifest, Cardinality cardinality)
    {
        InputFiles = inputFiles;
        Manifest = manifest;
        Cardinality = cardinality;
    }

    public IFileInputCollection InputFiles { get; set; }

    public AbstractSkillManifest Manifest { get; set; }

    public Cardinality Cardinality { get; set; }
}
