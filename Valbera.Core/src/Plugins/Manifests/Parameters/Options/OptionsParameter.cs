using Valbera.Core.Plugins.Manifests.Parameters.Shared;

namespace Valbera.Core.Plugins.Manifests.Parameters.Options
{
    /// <inheritdoc />
    public class OptionsParameter : ListParameter<IListParameterItem>
    {
        /// <inheritdoc />
        public OptionsParameter() : base()
        {

        }
    }
}
