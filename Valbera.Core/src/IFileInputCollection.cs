using System;
using System.Threading;
using System.Threading.Tasks;
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration;
using Valbera.Integration.Utils;

namespace Valbera.Core;

/// <summary>
///     Represents a value set of fileInputs, so that a type of object can be accepted in all context
/// </summary>
public interface IFileInputCollection
{
    /// <summary>
    ///     Returns the identifiers for the file types as strings
    /// </summary>
    string[] FileTypeIds();

    /// <summary>
    ///     Gets the file size, within all collected fileInputs, in megabytes
    /// </summary>
    /// <returns>A range that describes the sizes of all fileInputs within the collection.</returns>
    Range<double> GetFileSizeInMb();

    /// <summary>
    ///     Gets the number of file inputs within the collection.
    /// </summary>
    Range<int> Count();

    /// <summary>
    /// Measures consumption for one skill over this collection; the skill is built through the
    /// given factory from its id.
    /// </summary>
    Task<ConsumptionMeasurement> GetConsumptionMeasurement(ParameterModel model, string skillId, Func<string, Task<AbstractSkill>> skillFactory,
        CancellationToken ct);

    /// <summary>
    ///     Divides all fileInputs by their cardinality and creates jobs
    /// </summary>
    (IFileInputCollection fileInputs, AbstractSkillManifest manifest, Cardinality cardinality)[] CreateJobs(Func<string, AbstractSkillManifest> getManifest,
        Func<AbstractSkillManifest, Cardinality> getCardinality);

    /// <summary>
    ///     Creates a subset of the current collection, filtered by a fileType-predicate.
    /// </summary>
    /// <param name="fileTypePredicate">fileTypeId -> boolean</param>
    IFileInputCollection Where(Func<string, bool> fileTypePredicate);
}
