/*
 * Filter contract that answers per file type id and exposes an Anything flag.
 */
namespace Valbera.Core.Plugins.Manifests.AcceptFilters;

public interface IAcceptFilter
{
    bool Anything { get; }
    bool Accepts(string fileTypeId);
}
