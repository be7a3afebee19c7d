/*
 * Links a boolean parameter to a checkbox view model. SyncModel pushes the stored value into
 * IsChecked, and a change of IsChecked is written back and reported.
 */
using Avalonia.Layout;
using ReactiveUI.SourceGenerators;
using Valbera.Core;
using Valbera.Core.Plugins.Manifests.Parameters.Check;
using Valbera.Core.Plugins.Manifests.Parameters.Color;

namespace Valbera.ViewModels.Parameters.Check;

public class CheckParameterController : AbstractParameterController<CheckParameter, CheckParameterViewModel>
{
    public CheckParameterController(CheckParameter parameter) : base(parameter, new CheckParameterViewModel(parameter))
    { }

    internal override void SyncModel()
    {
        Model.IsChecked = Parameter.Value;
    }

    public override void OnModelPropertyChanged(string property)
    {
        // Only IsChecked is forwarded. Any other property name is ignored.
        if (property == nameof(CheckParameterViewModel.IsChecked))
        {
            Parameter.Value = Model.IsChecked;
            OnValueChanged(Parameter.Value);
        }
    }
}

public partial class CheckParameterViewModel : ParameterViewModel
{
    public CheckParameterViewModel(CheckParameter parameter) : base(parameter)
    { }

    [Reactive]
    public partial bool IsChecked { get; set; }
}
