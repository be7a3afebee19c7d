using Valbera.Core.Plugins.Manifests.Parameters.Shared;

namespace Valbera.Core.Plugins.Manifests.Parameters.Select
{
    /// <inheritdoc />
    public class SelectParameter : ListParameter<IListParameterItem>
    {
        
    }
}
