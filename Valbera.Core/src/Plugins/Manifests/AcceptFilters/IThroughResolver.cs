/*
 * Maps a file type id and a category to an array of strings.
 */
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.AcceptFilters;

public interface IThroughResolver
{
    string[] Resolve(string fileTypeId, string category);
}
