/*
 * Holds a file or folder path and stores it in the parameter model under Id as a nested model with
 * a single FileName key. ReadValues also accepts a plain dictionary or a bare string path, so
 * entries in any of these shapes load. Reset uses the stored entry when present, otherwise the
 * default only if one exists. A Required parameter fails validation while FileName is null, and an
 * empty string passes.
 */
using System.Collections.Generic;
using System.Windows;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.Core.Plugins.Manifests.Parameters.File
{
    /// <inheritdoc />
    public class FileParameter : AbstractParameter
    {
        /// <summary>
        /// The absolute path to the file
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The SaveFileDialog or OpenFileDialog title
        /// </summary>
        public string DialogTitle { get; set; }

        /// <summary>
        /// The SaveFileDialog or OpenFileDialog file extension filter in the format "Source Files|*.fsm"
        /// </summary>
        public string DialogFilter { get; set; }

        /// <summary>
        /// Display a folder picker instead of a file picker
        /// </summary>
        public bool IsDirectory { get; set; }


        /// <inheritdoc />
        public override void Reset(global::Valbera.Integration.ParameterModel model, string[] fileTypes, int fileCount)
        {
            if (model.Dictionary.ContainsKey(Id))
                ReadValues(model);
            else
            {
                // With neither a stored entry nor a default, FileName keeps whatever it held
                // before the reset.
                if (DefaultValue != null)
                    FileName = GetDefaultValue<string>(model, fileTypes, fileCount);
            }
        }

        /// <inheritdoc />
        public override void WriteValues(global::Valbera.Integration.ParameterModel model)
        {
            // The nested form matches what ReadDictionary expects, so a write followed by a read
            // restores FileName.
            model.Dictionary.AddOrUpdate(Id, new ParameterModel(new Dictionary<string, object>
            {
                {nameof(FileName), FileName}
            }));
        }

        /// <inheritdoc />
        public override void ReadValues(global::Valbera.Integration.ParameterModel model)
        {
            void ReadDictionary(ParameterModel d)
            {
                // A missing key yields null, which Validate treats as no file chosen.
                FileName = d.Value(nameof(FileName), (string)null);
            }

            if (model.Dictionary.ContainsKey(Id))
            {
                if (model.Dictionary[Id] is ParameterModel d)
                    ReadDictionary(d);

                if (model.Dictionary[Id] is Dictionary<string, object> dict)
                    ReadDictionary(new ParameterModel(dict));

                // A bare string entry is taken as the path itself.
                if (model.Dictionary[Id] is string v)
                    FileName = v;
            }
        }
        
        /// <inheritdoc />
        public override IEnumerable<ValidationError> Validate()
        {
            if (!Required || FileName != null)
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
            return FileName;
        }
    }
}
