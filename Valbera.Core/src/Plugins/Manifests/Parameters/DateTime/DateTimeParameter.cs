/*
 * Holds an optional date and time, read from the parameter model by Id or taken from the manifest
 * default through Convert.ToDateTime. A null stored entry clears the value, a convertible one is
 * used, and anything else falls back to the default or null. Validation fails only when the
 * parameter is Required and no value is set.
 */
using System;
using System.Collections.Generic;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.DateTime
{
    /// <inheritdoc />
    public class DateTimeParameter : AbstractParameter
    {
        /// <summary>
        /// The current value
        /// </summary>
        public System.DateTime? Value { get; set; }

        /// <summary>
        /// If true, blank values are acceptable
        /// </summary>
        public bool IsNullable { get; set; }


        /// <inheritdoc />
        public override void Reset(global::Valbera.Integration.ParameterModel model, string[] fileTypes, int fileCount)
        {
            if (model.Dictionary.ContainsKey(Id))
            {
                ReadValues(model);
                return;
            }

            // The default is converted directly with Convert.ToDateTime, and with no default the
            // value is left empty.
            if (DefaultValue != null)
                Value = Convert.ToDateTime(DefaultValue);
            else
                Value = null;
        }

        /// <inheritdoc />
        public override void WriteValues(global::Valbera.Integration.ParameterModel model)
        {
            model.Dictionary.AddOrUpdate(Id, Value);
        }

        /// <inheritdoc />
        public override void ReadValues(global::Valbera.Integration.ParameterModel model)
        {
            if (!model.Dictionary.ContainsKey(Id)) return;

            // A stored null is kept as an empty value instead of falling back to the default.
            if (model.Dictionary[Id] == null)
            {
                Value = null;
                return;
            }

            if (TryRead(model, Convert.ToDateTime, out System.DateTime outValue))
            {
                Value = outValue;
                return;
            }

            // When the stored value cannot be converted, the default is used, or null when there
            // is none.
            Value = DefaultValue == null ? (System.DateTime?)null : Convert.ToDateTime(DefaultValue);
        }
        
        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            if (!Required || Value.HasValue)
                yield break;
            else
                yield return new ValidationError
                {
                    ErrorText = $"'{Title}' is required.",
                    Parameter = this
                };
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
