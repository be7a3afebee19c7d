/*
 * Holds a crop rectangle as four integers and converts it between three stored shapes: a nested
 * ParameterModel, a plain string-to-object dictionary, and a comma-separated "x,y,width,height"
 * string. WriteValues stores the nested model form keyed by property names, while ReadValues
 * accepts any of the three. The string form is also what ToString produces and what the default
 * value is parsed from in Reset. Missing or unparsable parts become 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.Crop
{
    /// <inheritdoc />
    public class CropParameter : AbstractParameter
    {
        /// <inheritdoc />
        public int CropX { get; set; }

        /// <inheritdoc />
        public int CropY { get; set; }

        /// <inheritdoc />
        public int CropWidth { get; set; }

        /// <inheritdoc />
        public int CropHeight { get; set; }


        /// <inheritdoc />
        public override void Reset(global::Valbera.Integration.ParameterModel model, string[] fileTypes, int fileCount)
        {
            if (model.Dictionary.ContainsKey(Id))
            {
                ReadValues(model);
                return;
            }

            // With no stored entry the default is parsed as the comma string; a null default gives
            // all four fields 0 because the split is replaced by an empty array.
            ReadValues(GetDefaultValue<string>(model, fileTypes, fileCount));
        }

        /// <inheritdoc />
        public override void WriteValues(global::Valbera.Integration.ParameterModel model)
        {
            model.Dictionary.AddOrUpdate(Id, new global::Valbera.Integration.ParameterModel(new Dictionary<string, object>
            {
                {nameof(CropX), CropX},
                {nameof(CropY), CropY},
                {nameof(CropWidth), CropWidth},
                {nameof(CropHeight), CropHeight}
            }));
        }

        /// <inheritdoc />
        public override void ReadValues(global::Valbera.Integration.ParameterModel model)
        {
            // Each missing key falls back to 0, so a partial dictionary still yields a full
            // rectangle.
            void ReadDictionary(global::Valbera.Integration.ParameterModel d)
            {
                CropX = d.Value(nameof(CropX), 0);
                CropY = d.Value(nameof(CropY), 0);
                CropWidth = d.Value(nameof(CropWidth), 0);
                CropHeight = d.Value(nameof(CropHeight), 0);
            }

            if (model.Dictionary.ContainsKey(Id))
            {
                // The stored value is matched by its runtime type; an entry that is none of these
                // three types leaves the fields unchanged.
                if (model.Dictionary[Id] is global::Valbera.Integration.ParameterModel d)
                    ReadDictionary(d);

                if (model.Dictionary[Id] is Dictionary<string, object> dict)
                    ReadDictionary(new global::Valbera.Integration.ParameterModel(dict));

                if (model.Dictionary[Id] is string v)
                    ReadValues(v);
            }
        }

        private void ReadValues(string value)
        {
            // A fresh instance supplies the fallbacks, which are 0 for each int property.
            var defaults = new CropParameter();

            var parameters = value?.Split(',') ?? new string[] { };

            // Converts part index to T, returning the default when the part is absent, empty or
            // fails conversion; for example "10,20,,x" gives CropX 10, CropY 20, CropWidth 0 and
            // CropHeight 0.
            T vi<T>(int index, T defaultValue)
            {
                if (parameters.Length > index)
                {
                    var pv = parameters[index];
                    
                    if(string.IsNullOrEmpty(pv))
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


            CropX = vi(0, defaults.CropX);
            CropY = vi(1, defaults.CropY);
            CropWidth = vi(2, defaults.CropWidth);
            CropHeight = vi(3, defaults.CropHeight);
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            return Enumerable.Empty<ValidationError>();
        }
        
        /// <inheritdoc />
        public override string ToString()
        {
            return $"{CropX},{CropY},{CropWidth},{CropHeight}";
        }
    }
}
