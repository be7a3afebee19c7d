using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests;

/// <summary>
///     Implementers are responsible for resolving includes, which are used to create heritages.
/// </summary>
public interface IManifestIncludeResolver
{
    /// <summary>
    ///     Gets all manifest.xml names that are to be included.
    /// </summary>
    /// <param name="filter">
    ///     A value, within context of the include-type; uniquely identifies a file type, extension or
    ///     category, depending on use.
    /// </param>
    string[] Resolve(string filter);
}
