/*
 * Holds a color as a string and moves it between the parameter model dictionary, keyed by Id, and
 * the Value property. Reset prefers a stored entry, then the manifest default, then white
 * "#ffffff". WriteValues stores the string back under the same key, so a later ReadValues or Reset
 * restores it. Validation never reports errors.
 */
using System.Collections.Generic;
using System.Linq;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.Color
{
    /// <inheritdoc />
    public class ColorParameter : AbstractParameter
    {
        /// <summary>
        /// The currently selected color
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The hover tooltip
        /// </summary>
        public string ToolTip { get; set; }


        /// <inheritdoc />
        public override void Reset(global::Valbera.Integration.ParameterModel model, string[] fileTypes, int fileCount)
        {
            // A stored entry takes priority over any default, so a saved choice survives a reset.
            if (model.Dictionary.ContainsKey(Id))
            {
                ReadValues(model);
                return;
            }

            // Without a default the color falls back to white, the same value ReadValues uses for
            // a null entry.
            if (DefaultValue != null)
                Value = GetDefaultValue<string>(model, fileTypes, fileCount);
            else
                Value = "#ffffff";
        }

        /// <inheritdoc />
        public override void WriteValues(global::Valbera.Integration.ParameterModel model)
        {
            model.Dictionary.AddOrUpdate(Id, Value);
        }

        /// <inheritdoc />
        public override void ReadValues(global::Valbera.Integration.ParameterModel model)
        {
            // A null stored entry falls back to white, "#ffffff".
            if (model.Dictionary.ContainsKey(Id))
                Value = model.Dictionary[Id]?.ToString() ?? "#ffffff";
        }
        
        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            return Enumerable.Empty<ValidationError>();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Value;
        }
    }
}
