/*
 * Categories a skill can fall under, with None as the default value.
 */
namespace Valbera.Integration.Meta
{
    public enum CategoryType
    {
        None,
        Convert,
        Compress,
        Util,
        Transform,
        Split,
        Merge,
        Extract,
        Filter,
    }
}
