/*
 * Connects a numeric parameter to its view model. SyncModel copies the stored value into the view
 * model, and a Value change in the view model is written back and reported through OnValueChanged
 * with no model attached.
 */
using Valbera.Core.Plugins.Manifests.Parameters.Number;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Number;

public class NumberParameterController : AbstractParameterController<NumberParameter, NumberParameterViewModel>
{
    public NumberParameterController(NumberParameter parameter) : base(parameter, new NumberParameterViewModel(parameter))
    {
    }

    internal override void SyncModel()
    {
        Model.Value = Parameter.Value;
    }

    public override void OnModelPropertyChanged(string property)
    {
        if (property == nameof(NumberParameterViewModel.Value))
        {
            Parameter.Value = Model.Value;
            OnValueChanged(Parameter.Value, null);
        }
    }
}
