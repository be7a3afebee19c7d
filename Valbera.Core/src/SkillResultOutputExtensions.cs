using Valbera.Integration;

namespace Valbera.Core;

/// The skill produced nothing to show: no output files, nothing displayed, nothing
/// waiting, aborted or failed.
public static class SkillResultOutputExtensions
{
    /// <summary>
    /// An empty Output list counts the same as a null one.
    /// </summary>
    public static bool HasNoOutputFiles(this SkillResult result)
        => result is { Aborted: false, Waiting: false, Failed: false, OutputDisplayType: OutputDisplayTypes.None, Output: null or [] };
}
