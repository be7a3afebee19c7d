/*
 * Holds font settings: family, size, style, weight, and foreground and background colors. They are
 * stored in the parameter model under Id as a nested model keyed by property names. They are read
 * back from a nested model, a plain dictionary, or a comma-separated string in the order family,
 * size, weight, style, foreground, background. ToString and the default value parsed in Reset use
 * the same string order, so the two are interchangeable. Any missing or unconvertible part falls
 * back to the constants at the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.Font
{
    /// <inheritdoc />
    public class FontParameter : AbstractParameter
    {
        /// <summary>
        /// These constants serve as the initial property values and as fallbacks for each missing
        /// key or string part.
        /// </summary>
        private const string DefaultFontFamily = "Segoe UI";
        private const float DefaultFontSize = 14;
        private const string DefaultFontStyle = "Normal";
        private const string DefaultFontWeight = "Normal";
        private const string DefaultForeground = "#ff000000";
        private const string DefaultBackground = "#00000000";

        /// <inheritdoc />
        public string FontFamily { get; set; } = DefaultFontFamily;

        /// <inheritdoc />
        public float FontSize { get; set; } = DefaultFontSize;

        /// <inheritdoc />
        public string FontStyle { get; set; } = DefaultFontStyle;

        /// <inheritdoc />
        public string FontWeight { get; set; } = DefaultFontWeight;

        /// <inheritdoc />
        public string Foreground { get; set; } = DefaultForeground;

        /// <inheritdoc />
        public string Background { get; set; } = DefaultBackground;

        /// <inheritdoc />
        public override void Reset(global::Valbera.Integration.ParameterModel model, string[] fileTypes, int fileCount)
        {
            if (model.Dictionary.ContainsKey(Id))
            {
                ReadValues(model);
                return;
            }

            // With no stored entry the default string is parsed; a null default resets every
            // property to its constant.
            ReadValues(GetDefaultValue<string>(model, fileTypes, fileCount));
        }

        /// <inheritdoc />
        public override void WriteValues(global::Valbera.Integration.ParameterModel model)
        {

            var data = new ParameterModel(new Dictionary<string, object>
            {
                {nameof(FontFamily), FontFamily},
                {nameof(FontSize), FontSize},
                {nameof(FontWeight), FontWeight},
                {nameof(FontStyle), FontStyle},
                {nameof(Foreground), Foreground},
                {nameof(Background), Background}
            });

            model.Dictionary.AddOrUpdate(Id, data);
        }

        /// <inheritdoc />
        public override void ReadValues(global::Valbera.Integration.ParameterModel model)
        {
            // Each key is read separately, so a dictionary holding only some keys keeps the
            // constants for the rest.
            void ReadDictionary(ParameterModel d)
            {
                FontFamily = d.Value(nameof(FontFamily), DefaultFontFamily);
                FontSize = d.Value(nameof(FontSize), DefaultFontSize);
                FontWeight = d.Value(nameof(FontWeight), DefaultFontWeight);
                FontStyle = d.Value(nameof(FontStyle), DefaultFontStyle);
                Foreground = d.Value(nameof(Foreground), DefaultForeground);
                Background = d.Value(nameof(Background), DefaultBackground);
            }

            if (model.Dictionary.ContainsKey(Id))
            {
                // An entry that is none of these three types leaves the properties as they were.
                if (model.Dictionary[Id] is ParameterModel d)
                    ReadDictionary(d);

                if (model.Dictionary[Id] is Dictionary<string, object> dict)
                    ReadDictionary(new ParameterModel(dict));

                if (model.Dictionary[Id] is string v)
                    ReadValues(v);
            }
        }

        private void ReadValues(string value)
        {
            // A fresh instance supplies the fallbacks, which equal the constants through the
            // property initializers.
            var defaultValue = new FontParameter();

            var parameters = value?.Split(',') ?? new string[] { };

            // Parses part index as T, returning def for a missing, empty or unconvertible part;
            // for example "Arial,abc" gives FontFamily Arial and FontSize 14, since "abc" fails
            // conversion, with the rest at their constants.
            T vi<T>(int index, T def)
            {
                if (parameters.Length > index)
                {
                    var pv = parameters[index];

                    if (string.IsNullOrEmpty(pv))
                        return def;

                    try
                    {
                        return (T)Convert.ChangeType(pv, typeof(T));
                    }
                    catch (Exception)
                    {
                        return def;
                    }
                }

                return def;
            }

            // Weight comes before style here, matching the order ToString writes, so a round trip
            // through the string keeps each value in place.
            FontFamily = vi(0, defaultValue.FontFamily);
            FontSize = vi(1, defaultValue.FontSize);
            FontWeight = vi(2, defaultValue.FontWeight);
            FontStyle = vi(3, defaultValue.FontStyle);
            Foreground = vi(4, defaultValue.Foreground);
            Background = vi(5, defaultValue.Background);
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            return Enumerable.Empty<ValidationError>();
        }
        
        /// <inheritdoc />
        public override string ToString()
        {
            return $"{FontFamily},{FontSize},{FontWeight},{FontStyle},{Foreground},{Background}";
        }
    }
}
