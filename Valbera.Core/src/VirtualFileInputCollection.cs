/*
 * Describes input files only by an allowed count range, a size range in megabytes and a list of
 * file type ids, with no actual files behind them. Where narrows the type list and CreateJobs
 * splits it into one collection per manifest. Whenever types are removed or split, the count keeps
 * only its maximum and the size becomes unknown, because how the files spread over the types is
 * not known. Consumption is always reported as unknown.
 */
namespace Valbera.Core
{
    using Valbera.Core.Plugins.Manifests;
    using Valbera.Integration;
    using Valbera.Integration.Utils;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    public class VirtualFileInputCollection(Range<int> count, Range<double> size, string[] fileTypes) : IFileInputCollection
    {
        private readonly Range<int> _count = count;
        private readonly Range<double> _size = size;
        private readonly string[] _fileTypes = fileTypes;
        public string[] FileTypeIds()
        {
            return _fileTypes;
        }
        public Range<double> GetFileSizeInMb()
        {
            return _size;
        }
        public Range<int> Count()
        {
            return _count;
        }
        public IFileInputCollection Where(Func<string, bool> fileTypePredicate)
        {
            string[] filteredFileTypes = [.. _fileTypes.Where(fileTypePredicate)];
            // If the predicate keeps every type, the same instance is returned; otherwise, e.g.
            // count 2..5 over pdf and docx filtered to pdf gives a count with no minimum and a
            // maximum of 5.
            if (filteredFileTypes.Length == _fileTypes.Length)
            {
                return this;
            }
            return new VirtualFileInputCollection(
                new Range<int>(null, _count.Max),
                Range<double>.Unknown(),
                filteredFileTypes
            );
        }
        public Task<ConsumptionMeasurement> GetConsumptionMeasurement(
            ParameterModel model,
            string skillId,
            Func<string, Task<AbstractSkill>> skillFactory,
            CancellationToken ct
        )
        {
            return Task.FromResult(ConsumptionMeasurement.Unknown());
        }
        public (
            IFileInputCollection,
            AbstractSkillManifest,
            Cardinality
        )[] CreateJobs(
            Func<string, AbstractSkillManifest> getManifest,
            Func<AbstractSkillManifest, Cardinality> getCardinality
        )
        {
            // Calls getManifest once per type id and groups the pairs by the manifest's FullId;
            // each group's manifest is taken from its first member.
            var groups = _fileTypes
                .Select(e =>
                {
                    var manifest = getManifest(e);
                    return (manifest, e);
                })
                .GroupBy(e => e.manifest.FullId)
                .ToList();
            // A single group covers every type, so the original count and size carry over
            // unchanged. With several groups, e.g. png and jpg under one manifest and pdf under
            // another, each job gets no minimum count and an unknown size.
            if (groups.Count() == 1)
            {
                var grouping = groups.First();
                var manifest = grouping.First().manifest;
                return
                [
                    (
                        new VirtualFileInputCollection(
                            _count,
                            _size,
                            [.. grouping.Select(e => e.e)]
                        ),
                        manifest,
                        getCardinality(manifest)
                    ),
                ];
            }
            return [.. groups.Select(group =>
            {
                var manifest = group.First().manifest;
                return (
                    new VirtualFileInputCollection(
                        new Range<int>(null, _count.Max),
                        Range<double>.Unknown(),
                        [.. group.Select(e => e.e)]
                    ),
                    manifest,
                    getCardinality(manifest)
                );
            })];
        }
    }
}
