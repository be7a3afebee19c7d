using System.Collections.Generic;
using System.Linq;

namespace Valbera.Core.Plugins.Manifests.Parameters.NotImplemented
{
    /// <inheritdoc />
    public class NotImplementedParameter : AbstractParameter
    {
        /// <summary>
        /// All members are empty, so this parameter keeps no value, writes nothing to the model and
        /// never fails validation.
        /// </summary>
        public override void Reset(global::Valbera.Integration.ParameterModel model, string[] fileTypes, int fileCount)
        {
            // This is not supported in Core.
        }

        /// <inheritdoc />
        public override void WriteValues(global::Valbera.Integration.ParameterModel model)
        {
            // This is not supported in Core.
        }

        /// <inheritdoc />
        public override void ReadValues(global::Valbera.Integration.ParameterModel model)
        {
            // This is not supported in Core.
        }
        
        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            // This is not supported in Core.
            return Enumerable.Empty<ValidationError>();
        }
    }
}
