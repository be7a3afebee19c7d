/*
 * Holds a numeric slider value and keeps it on the slider's grid. Every value taken from the model
 * or from the default passes through Snap with the current Minimum, Maximum and Step before it is
 * stored in Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.Slider
{
    /// <inheritdoc />
    public class SliderParameter : AbstractParameter
    {
        public double Value { get; set; }

        public double Minimum { get; set; }

        public double Maximum { get; set; } = 100;

        public double Step { get; set; } = 1;

        public string MinimumLabel { get; set; }

        public string MaximumLabel { get; set; }

        /// <summary>
        /// The tooltip text of the thumb, for example "{0}%".
        /// </summary>
        public string ToolTipFormat { get; set; }

        /// <summary>
        /// The value clamped to the range and moved to the nearest step counted from the minimum.
        /// </summary>
        public static double Snap(double value, double minimum, double maximum, double step)
        {
            // Reversed bounds are swapped, so Snap(5, 10, 0, 1) works on 0..10; a step of zero or
            // less only clamps the value.
            if (maximum < minimum)
                (minimum, maximum) = (maximum, minimum);

            value = Math.Clamp(value, minimum, maximum);
            if (step <= 0)
                return value;

            // Math.Round rounds halves to even: with minimum 1, step 2 and value 4, (4 - 1) / 2 =
            // 1.5 rounds to 2, giving 5. The second clamp catches a step that lands past the
            // maximum: maximum 10, step 6 and value 10 give 1.67, rounded to 2, so 12, which is
            // clamped to 10.
            var snapped = minimum + Math.Round((value - minimum) / step) * step;
            return Math.Clamp(snapped, minimum, maximum);
        }

        /// <inheritdoc />
        public override void Reset(ParameterModel model, string[] fileTypes, int fileCount)
        {
            if (model.Dictionary.ContainsKey(Id) && TryRead(model, Convert.ToDouble, out double stored))
            {
                Value = Snap(stored, Minimum, Maximum, Step);
                return;
            }

            // Without a usable stored entry the default is used, or the minimum when there is no
            // default.
            Value = Snap(DefaultValue != null ? GetDefaultValue<double>(model, fileTypes, fileCount) : Minimum, Minimum, Maximum, Step);
        }

        /// <inheritdoc />
        public override void WriteValues(ParameterModel model)
        {
            model.Dictionary.AddOrUpdate(Id, Value);
        }

        /// <inheritdoc />
        public override void ReadValues(ParameterModel model)
        {
            if (TryRead(model, Convert.ToDouble, out double stored))
                Value = Snap(stored, Minimum, Maximum, Step);
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            return Enumerable.Empty<ValidationError>();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
