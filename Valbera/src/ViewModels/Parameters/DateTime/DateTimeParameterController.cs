/*
 * Keeps a date-time parameter and its view model in step: SyncModel loads the parameter's value
 * into the view model, and a change to the view model's Value is written back to the parameter.
 */
using Valbera.Core.Plugins.Manifests.Parameters.DateTime;

namespace Valbera.ViewModels.Parameters.DateTime;

public class DateTimeParameterController : AbstractParameterController<DateTimeParameter, DateTimeParameterViewModel>
{
    public DateTimeParameterController(DateTimeParameter parameter) : base(parameter, new DateTimeParameterViewModel(parameter))
    {
    }

    internal override void SyncModel()
    {
        Model.Value = Parameter.Value;
    }

    public override void OnModelPropertyChanged(string property)
    {
        // Like the other controllers, this writes the parameter and calls OnValueChanged.
        if (property == nameof(Model.Value))
        {
            Parameter.Value = Model.Value;
            OnValueChanged(Parameter.Value);
        }
    }
}
