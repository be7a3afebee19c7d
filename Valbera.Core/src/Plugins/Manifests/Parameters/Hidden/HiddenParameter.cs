/*
 * Carries a string value that is stored in and read from the parameter model under Id, with no
 * conversion beyond Convert.ToString. Reset prefers a stored entry, then the manifest default,
 * then null. Validation, including the string overload, never reports errors.
 */
using System;
using System.Collections.Generic;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.Hidden
{
    /// <inheritdoc />
    public class HiddenParameter : AbstractParameter
    {
        /// <summary>
        /// The value of the item.
        /// </summary>
        public string Value { get; set; }

        /// <inheritdoc />
        public override void Reset(global::Valbera.Integration.ParameterModel model, string[] fileTypes, int fileCount)
        {
            if (model.Dictionary.ContainsKey(Id))
            {
                ReadValues(model);
                return;
            }
            else if (DefaultValue != null)
                Value = GetDefaultValue<string>(model, fileTypes, fileCount);
            else
                Value = null;
        }

        /// <inheritdoc />
        public override void WriteValues(global::Valbera.Integration.ParameterModel model)
        {
            // The raw string is stored, so ReadValues gets the same text back.
            model.Dictionary.AddOrUpdate(Id, Value);
        }

        /// <inheritdoc />
        public override void ReadValues(global::Valbera.Integration.ParameterModel model)
        {
            // Convert.ToString turns a stored null into an empty string and formats non-string
            // entries as text.
            if (model.Dictionary.ContainsKey(Id))
                Value = Convert.ToString(model.Dictionary[Id]);
        }
        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            yield break;
        }

        /// <inheritdoc />
        public IEnumerable<ValidationError> Validate(string value)
        {
            yield break;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Value;
        }
    }
}
