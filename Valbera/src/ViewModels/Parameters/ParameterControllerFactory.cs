/*
 * Maps a parameter object to the controller for its concrete type, building the controller from
 * the parameter alone. Create tests the runtime type against each supported parameter class in
 * turn and returns at the first match. Because the tests use exact type equality, no two checks
 * can match the same object, so their order has no effect on the result. A type with no check
 * falls through to an ArgumentException.
 */
using System;
using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Core.Plugins.Manifests.Parameters.Alignment;
using Valbera.Core.Plugins.Manifests.Parameters.Check;
using Valbera.Core.Plugins.Manifests.Parameters.Color;
using Valbera.Core.Plugins.Manifests.Parameters.Crop;
using Valbera.Core.Plugins.Manifests.Parameters.DateTime;
using Valbera.Core.Plugins.Manifests.Parameters.File;
using Valbera.Core.Plugins.Manifests.Parameters.Font;
using Valbera.Core.Plugins.Manifests.Parameters.Hidden;
using Valbera.Core.Plugins.Manifests.Parameters.ImageResize;
using Valbera.Core.Plugins.Manifests.Parameters.NotImplemented;
using Valbera.Core.Plugins.Manifests.Parameters.Number;
using Valbera.Core.Plugins.Manifests.Parameters.Options;
using Valbera.Core.Plugins.Manifests.Parameters.Select;
using Valbera.Core.Plugins.Manifests.Parameters.Slider;
using Valbera.Core.Plugins.Manifests.Parameters.Struct;
using Valbera.Core.Plugins.Manifests.Parameters.Text;
using Valbera.Integration;
using Valbera.ViewModels.Parameters.Alignment;
using Valbera.ViewModels.Parameters.Check;
using Valbera.ViewModels.Parameters.Crop;
using Valbera.ViewModels.Parameters.Text;
using Valbera.ViewModels.Parameters.Number;

namespace Valbera.ViewModels.Parameters {
    public class ParameterControllerFactory : IParameterControllerFactory {

        public IParameterController Create(IParameter parameter) {
            // The test is exact type equality, not "is": a class derived from TextParameter, for
            // example, does not match here and reaches the exception below unless it has a check
            // of its own. A null parameter throws NullReferenceException from GetType before any
            // check runs.
            if (parameter.GetType() == typeof(TextParameter)) {
                return new TextParameterController((TextParameter)parameter);
            }

            if (parameter.GetType() == typeof(CheckParameter)) {
                return new CheckParameterController((CheckParameter)parameter);
            }

            if (parameter.GetType() == typeof(NumberParameter)) {
                return new NumberParameterController((NumberParameter)parameter);
            }

            if (parameter.GetType() == typeof(SelectParameter)) {
                // Names with a prefix such as Select. resolve through sub-namespaces of
                // Valbera.ViewModels.Parameters, because only some of those namespaces are
                // imported at the top.
                return new Select.SelectParameterController((SelectParameter)parameter);
            }

            if (parameter.GetType() == typeof(OptionsParameter)) {
                return new Options.OptionsParameterController((OptionsParameter)parameter);
            }

            if (parameter.GetType() == typeof(FontParameter)) {
                return new Font.FontParameterController((FontParameter)parameter);
            }

            if (parameter.GetType() == typeof(DateTimeParameter)) {
                return new DateTime.DateTimeParameterController((DateTimeParameter)parameter);
            }

            if (parameter.GetType() == typeof(NotImplementedParameter)) {
                return new NotImplemented.NotImplementedParameterController((NotImplementedParameter)parameter);
            }

            if (parameter.GetType() == typeof(SliderParameter)) {
                return new Slider.SliderParameterController((SliderParameter)parameter);
            }

            if (parameter.GetType() == typeof(AlignmentParameter)) {
                return new AlignmentParameterController((AlignmentParameter)parameter);
            }

            if (parameter.GetType() == typeof(ResizeParameter)) {
                return new Resize.ResizeParameterController((ResizeParameter)parameter);
            }

            if (parameter.GetType() == typeof(CropParameter)) {
                return new Crop.CropParameterController((CropParameter)parameter);
            }

            if (parameter.GetType() == typeof(FileParameter)) {
                return new File.FileParameterController((FileParameter)parameter);
            }

            if (parameter.GetType() == typeof(ColorParameter)) {
                return new Color.ColorParameterController((ColorParameter)parameter);
            }

            if (parameter.GetType() == typeof(HiddenParameter)) {
                return new Hidden.HiddenParameterController((HiddenParameter)parameter);
            }

            // Adding a new parameter type needs a new check in this chain; without one, Create
            // throws for that type.
            if (parameter.GetType() == typeof(StructParameter)) {
                return new Struct.StructParameterController((StructParameter)parameter);
            }


            // The message carries the full runtime type name and marks "parameter" as the
            // offending argument.
            throw new ArgumentException($"Unsupported parameter type {parameter.GetType()}", nameof(parameter));
        }
    }
}
