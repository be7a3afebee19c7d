/*
 * Predicts an output count range from an input range and a cardinality: one-to-one keeps the
 * range, any-to-one gives exactly 1, any-to-many keeps the minimum with no maximum, anything else
 * is unknown.
 */
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration.Utils;
namespace Valbera.Core.Utils
{
    public static class CardinalityUtils
    {
        public static Range<int> NextCount(Range<int> from, Cardinality cardinality)
        {
            Range<int> to = Range<int>.Unknown();
            if (cardinality.IsOneToOne)
            {
                return from;
            }
            if (cardinality.IsAnyToOne)
            {
                return Range<int>.Exact(1);
            }
            if (cardinality.IsAnyToMany)
            {
                return new Range<int>(from.Min, null);
            }
            return to;
        }
    }
}
