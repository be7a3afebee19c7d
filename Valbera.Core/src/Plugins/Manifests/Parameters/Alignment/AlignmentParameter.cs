/*
 * Keeps an alignment and four margins and converts them to and from one comma-separated string,
 * which is stored in the parameter model under the parameter's id. Reset and ReadValues(model)
 * both end in the private string parser, and WriteValues stores ToString, so a written value reads
 * back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.Alignment
{
    /// <summary>
    /// A horizontal and vertical alignment with optional margins, stored as
    /// "Horizontal,Vertical,MarginLeft,MarginTop,MarginRight,MarginBottom".
    /// </summary>
    public class AlignmentParameter : AbstractParameter
    {
        public string HorizontalAlignmentValue { get; set; } = "Center";

        public string VerticalAlignmentValue { get; set; } = "Center";

        public int MarginLeft { get; set; }

        public int MarginTop { get; set; }

        public int MarginRight { get; set; }

        public int MarginBottom { get; set; }

        public bool ShowMarginEditors { get; set; }

        /// <inheritdoc />
        public override void Reset(ParameterModel model, string[] fileTypes, int fileCount)
        {
            if (model.Dictionary.ContainsKey(Id))
            {
                ReadValues(model);
                return;
            }

            // With no stored entry the default is parsed instead. A missing default gives null,
            // which parses to Center, Center with zero margins.
            ReadValues(GetDefaultValue<string>(model, fileTypes, fileCount));
        }

        /// <inheritdoc />
        public override void WriteValues(ParameterModel model)
        {
            model.Dictionary.AddOrUpdate(Id, ToString());
        }

        /// <inheritdoc />
        public override void ReadValues(ParameterModel model)
        {
            // A missing entry leaves the current values as they are.
            if (model.Dictionary.ContainsKey(Id))
                ReadValues(Convert.ToString(model.Dictionary[Id]));
        }

        private void ReadValues(string value)
        {
            // Example: "Left,Top,5" gives Left, Top and margins 5, 0, 0, 0, while ",Bottom" gives
            // Center, Bottom. Blank parts fall back to their defaults, a margin that is not an
            // integer becomes 0, and parts past the sixth are ignored.
            var parts = value?.Split(',') ?? [];

            string Part(int index, string def) => parts.Length > index && !string.IsNullOrWhiteSpace(parts[index]) ? parts[index].Trim() : def;
            int Margin(int index) => int.TryParse(Part(index, null), out var margin) ? margin : 0;

            HorizontalAlignmentValue = Part(0, "Center");
            VerticalAlignmentValue = Part(1, "Center");
            MarginLeft = Margin(2);
            MarginTop = Margin(3);
            MarginRight = Margin(4);
            MarginBottom = Margin(5);
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            return Enumerable.Empty<ValidationError>();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{HorizontalAlignmentValue},{VerticalAlignmentValue},{MarginLeft},{MarginTop},{MarginRight},{MarginBottom}";
        }
    }
}
