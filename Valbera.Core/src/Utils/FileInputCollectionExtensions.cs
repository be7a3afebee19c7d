using System;
using System.Linq;
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration.Utils;

namespace Valbera.Core.Utils
{
    public static class FileInputCollectionExtensions
    {
        /// <summary>
        /// Allows skills to declare cardinality in their manifest, and have the host take care of
        /// describing the multiplicity of results. The FileInformation outputs from a skill phase
        /// can then drive decisions such as output naming, attachment management, etc.
        /// </summary>
        public static IFileInputCollection NextCollection(this IFileInputCollection previousInput, Cardinality cardinality, string[] produces)
        {
            // "@" means the outputs have the same file types as the inputs.
            if (produces.Any(e => e == "@"))
            {
                produces = previousInput.FileTypeIds();
            }

            // A cardinality matching none of these leaves the count unknown.
            var inputCount = Range<int>.Unknown();
            if (cardinality.IsOneToOne)
            {
                inputCount = previousInput.Count();
            }
            else if (cardinality.IsAnyToOne)
            {
                inputCount = Range<int>.Exact(1);
            }
            else if (cardinality.IsAnyToMany)
            {
                // Many outputs: at least as many as the smallest input count, with no upper bound.
                inputCount = new Range<int>(previousInput.Count().Min, null);
            }

            return new VirtualFileInputCollection(inputCount, Range<double>.Unknown(), produces);
        }
    }
}
