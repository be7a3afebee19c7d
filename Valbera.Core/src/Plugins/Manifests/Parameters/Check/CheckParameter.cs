/*
 * Holds a boolean parameter, read from the model with Convert.ToBoolean and written back as a
 * bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.Check
{
    /// <inheritdoc />
    public class CheckParameter : AbstractParameter
    {
        public bool Value { get; set; }

        /// <inheritdoc />
        public override void Reset(ParameterModel model, string[] fileTypes, int fileCount)
        {
            // A stored entry that does not convert, such as "yes", is ignored here and the default
            // is used instead; with no DefaultValue the box is unchecked.
            if (model.Dictionary.ContainsKey(Id) && TryRead(model, Convert.ToBoolean, out bool stored))
            {
                Value = stored;
                return;
            }

            Value = DefaultValue != null && GetDefaultValue<bool>(model, fileTypes, fileCount);
        }

        /// <inheritdoc />
        public override void WriteValues(ParameterModel model)
        {
            model.Dictionary.AddOrUpdate(Id, Value);
        }

        /// <inheritdoc />
        public override void ReadValues(ParameterModel model)
        {
            // A missing or unconvertible entry keeps the current value.
            if (TryRead(model, Convert.ToBoolean, out bool stored))
                Value = stored;
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            return Enumerable.Empty<ValidationError>();
        }

        /// <inheritdoc />
        public override string GetDescriptor()
        {
            // Null when unchecked, so a struct's descriptor list leaves this parameter out; when
            // checked, the descriptor is the title.
            return Value ? Title : null;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
