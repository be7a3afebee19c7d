/*
 * Wraps an array of file inputs so skills can query it, filter it and split it into jobs.
 * CreateJobs takes inputs off a working copy one at a time and pairs each job with the input's
 * manifest and cardinality. Inputs that share a manifest can be merged into one job. Size and
 * count are reported as exact ranges because the inputs are fully known.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration;
using Valbera.Integration.Utils;

namespace Valbera.Core;

/// <summary>
/// Simplistic wrapper for skills consumption.
/// </summary>
public class FileInputCollection : IFileInputCollection
{
    public FileInput[] Inputs { get; private set; }

    public FileInputCollection(FileInput[] inputs)
    {
        Inputs = inputs;
    }

    public Task<ConsumptionMeasurement> GetConsumptionMeasurement(ParameterModel model, string skillId, System.Func<string, Task<AbstractSkill>> skillFactory, CancellationToken ct)
    {
        return Inputs.GetConsumptionMeasurement(model, skillId, skillFactory, ct);
    }


    public (IFileInputCollection, AbstractSkillManifest, Cardinality)[] CreateJobs(System.Func<string, AbstractSkillManifest> getManifest, System.Func<AbstractSkillManifest, Cardinality> getCardinality)
    {
        // Working copy, so the loop can drain it without touching Inputs.
        var list = Inputs.ToList();
        var result = new List<(IFileInputCollection, AbstractSkillManifest, Cardinality)>();

        while (list.Any())
        {
            var listOfInputs = new List<FileInput>();
            // Each pass starts a new job from one input, and the loop ends once every input has
            // been taken from the list.
            var input = list.Pop();
            var manifest = getManifest(input.FileTypeId);
            listOfInputs.Add(input);

            var cardinality = getCardinality(manifest);

            // For an at-least-X-to-one cardinality, every remaining input whose manifest has the
            // same FullId joins this job and is taken from the list. For example, A and B map to
            // manifest M (many-to-one) and C maps to N: this gives two jobs, {A,B} and {C}.
            // Otherwise each job holds a single input.
            if (cardinality.IsAtLeastXToOne)
            {
                listOfInputs.AddRange(list.PopAllThat(e => getManifest(e.FileTypeId).FullId == manifest.FullId));
            }
            result.Add((new FileInputCollection(listOfInputs.ToArray()), manifest, cardinality));
        }

        return result.ToArray();
    }

    public IFileInputCollection Where(System.Func<string, bool> fileTypePredicate)
    {
        return new FileInputCollection(Inputs.Where(e => fileTypePredicate(e.FileTypeId)).ToArray());
    }

    /// <summary>
    /// Get the approximate file size of the input.
    /// </summary>
    /// <returns>The file size in megabytes.</returns>
    public Range<double> GetFileSizeInMb()
    {
        // Per-input sizes are summed, so an empty collection yields exactly 0.
        return Range<double>.Exact(Inputs.Select(e => e.GetFileSizeInMb()).Sum());
    }

    public Range<int> Count()
    {
        return Range<int>.Exact(Inputs.Count());
    }

    public string[] FileTypeIds()
    {
        // Duplicates are removed and the ids sorted, so the result does not depend on input order.
        return Inputs.Select(e => e.FileTypeId).Distinct().OrderBy(e => e).ToArray();
    }
}
