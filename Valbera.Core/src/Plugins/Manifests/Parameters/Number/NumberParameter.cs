using System;
using System.Collections.Generic;
using System.Globalization;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.Number
{
    /// <inheritdoc />
    public class NumberParameter : AbstractParameter
    {
        /// <summary>
        /// The increment used to jump up and down
        /// </summary>
        public double Increment { get; set; } = 1;

        /// <summary>
        /// The current value
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// The lower limit of the value.
        /// </summary>
        public double Minimum { get; set; }

        /// <summary>
        /// The upper limit of the value.
        /// </summary>
        public double Maximum { get; set; }

        /// <summary>
        /// An (optional) string to prefix the value box with. For example #
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// An (optional) string to suffix the value box with. For example PX
        /// </summary>
        public string Suffix { get; set; }

        /// <inheritdoc />
        public override void Reset(ParameterModel model, string[] fileTypes, int fileCount)
        {
            // A stored entry that fails to convert falls through to the default instead of keeping
            // the current value.
            if (model.Dictionary.ContainsKey(Id))
            {
                double outValue;

                if (TryRead(model, Convert.ToDouble, out outValue))
                {
                    Value = outValue;
                    return;
                }
            }

            // Without a default the value becomes 0, which a required parameter then rejects in
            // Validate.
            if (DefaultValue != null)
                Value = GetDefaultValue<double>(model, fileTypes, fileCount);
            else
                Value = 0;
        }

        /// <inheritdoc />
        public override void WriteValues(ParameterModel model)
        {
            model.Dictionary.AddOrUpdate(Id, Value);
        }

        /// <inheritdoc />
        public override void ReadValues(ParameterModel model)
        {
            if (!model.Dictionary.ContainsKey(Id)) return;

            double outValue;

            if (TryRead(model, Convert.ToDouble, out outValue))
            {
                Value = outValue;
                return;
            }

            double nv;
            // Unlike Reset, a stored value that fails to convert falls back to DefaultValue parsed
            // with the invariant culture, so "2.5" reads as 2.5 whatever the user's locale is; an
            // unparsable default gives 0.
            Value = double.TryParse(DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out nv) ? nv : 0;
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            // A required number must be greater than zero; 0 and negative values fail even when
            // Minimum allows them.
            if (!Required || !(Value <= 0))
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
