/*
 * Holds resize settings: target width and height, resize mode, size unit and KeepConstraint, plus
 * the source pixel size. WriteValues stores the first five under Id as a nested model. ReadValues
 * accepts that form, a plain dictionary, or a comma-separated string ordered width, height, mode,
 * unit, KeepConstraint; that order also matches ToString and the default parsed in Reset. Missing
 * or invalid values fall back to 100 by 100 Percent with mode Fit and KeepConstraint true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.ImageResize
{
    /// <inheritdoc />
    public class ResizeParameter : AbstractParameter
    {
        /// <summary>
        /// Fallbacks for each missing or unconvertible value, used by both the string and
        /// dictionary readers.
        /// </summary>
        private readonly double _defaultWidthValue = 100;
        private readonly double _defaultHeightValue = 100;
        private readonly string _defaultSizeUnit = "Percent";
        private readonly string _defaultResizeMode = "Fit";
        private readonly bool _defaultKeepConstraint = true;

        /// <inheritdoc />
        public double TargetWidth { get; set; }

        /// <inheritdoc />
        public double TargetHeight { get; set; }

        /// <inheritdoc />
        public int SourcePixelWidth { get; set; }

        /// <inheritdoc />
        public int SourcePixelHeight { get; set; }

        /// <inheritdoc />
        public string ResizeMode { get; set; }

        /// <inheritdoc />
        public string SizeUnit { get; set; }

        /// <inheritdoc />
        public bool KeepConstraint { get; set; }

        /// <inheritdoc />
        public override void Reset(ParameterModel model, string[] fileTypes, int fileCount)
        {
            if (model.Dictionary.ContainsKey(Id))
            {
                ReadValues(model);
                return;
            }

            // With no stored entry the default string is parsed, and a null default gives the
            // fallback values.
            ReadValues(GetDefaultValue<string>(model, fileTypes, fileCount));
        }

        /// <inheritdoc />
        public override void WriteValues(ParameterModel model)
        {

            var data = new ParameterModel(new Dictionary<string, object>
            {
                {nameof(TargetWidth), TargetWidth},
                {nameof(TargetHeight), TargetHeight},
                {nameof(ResizeMode), ResizeMode},
                {nameof(SizeUnit), SizeUnit},
                {nameof(KeepConstraint), KeepConstraint}
            });

            model.Dictionary.AddOrUpdate(Id, data);
        }

        private void ReadValues(string value)
        {
            var parameters = value?.Split(',') ?? new string[] { };

            // Converts part index to T, returning defaultValue when the part is absent, empty or
            // fails conversion; for example "50,,Stretch" gives width 50, height 100, mode
            // Stretch, unit Percent and KeepConstraint true.
            T vi<T>(int index, T defaultValue)
            {
                if (parameters.Length > index)
                {
                    var pv = parameters[index];

                    if (string.IsNullOrEmpty(pv))
                        return defaultValue;

                    try
                    {
                        return (T)Convert.ChangeType(pv, typeof(T));
                    }
                    catch (Exception)
                    {
                        return defaultValue;
                    }
                }

                return defaultValue;
            }


            TargetWidth = vi(0,  _defaultWidthValue);
            TargetHeight = vi(1, _defaultHeightValue);
            ResizeMode = vi(2, _defaultResizeMode);
            SizeUnit = vi(3, _defaultSizeUnit);
            KeepConstraint = vi(4, _defaultKeepConstraint);
        }

        /// <inheritdoc />
        public override void ReadValues(ParameterModel model)
        {
            // SourcePixelWidth and SourcePixelHeight are read here with a fallback of 0; the
            // string form carries no source size, so the string reader leaves them unchanged.
            void ReadDictionary(ParameterModel d)
            {
                TargetWidth = d.Value(nameof(TargetWidth), _defaultWidthValue);
                TargetHeight = d.Value(nameof(TargetHeight), _defaultHeightValue);
                ResizeMode = d.Value(nameof(ResizeMode), _defaultResizeMode);
                SizeUnit = d.Value<string>(nameof(SizeUnit), _defaultSizeUnit);
                SourcePixelWidth = d.Value<int>(nameof(SourcePixelWidth), 0);
                SourcePixelHeight = d.Value<int>(nameof(SourcePixelHeight), 0);
                KeepConstraint = d.Value(nameof(KeepConstraint), true);
            }

            if (model.Dictionary.ContainsKey(Id))
            {
                // Each matching branch returns immediately, so at most one reader runs for a
                // stored entry.
                if (model.Dictionary[Id] is ParameterModel d)
                {
                    ReadDictionary(d);
                    return;
                }

                if (model.Dictionary[Id] is Dictionary<string, object> dict)
                {
                    ReadDictionary(new ParameterModel(dict));
                    return;
                }

                // A string entry is parsed the same way as the default in Reset.
                if (model.Dictionary[Id] is string v)
                    ReadValues(v);
            }
        }
        
        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            return Enumerable.Empty<ValidationError>();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{TargetWidth},{TargetHeight},{ResizeMode},{SizeUnit},{KeepConstraint}";
        }
    }
}
