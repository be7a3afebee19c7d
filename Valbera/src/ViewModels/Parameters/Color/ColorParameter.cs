/*
 * Links a colour parameter to its editor view model. The colour is kept as a string in both
 * directions: SyncModel copies it in, and a change of Value is written back and reported.
 */
using Avalonia.Data.Converters;
using Avalonia.Controls;
using Avalonia.Layout;
using ReactiveUI.SourceGenerators;
using Valbera.Core;
using Valbera.Core.Plugins.Manifests.Parameters.Check;
using Valbera.Core.Plugins.Manifests.Parameters.Color;

namespace Valbera.ViewModels.Parameters.Color;

public class ColorParameterController : AbstractParameterController<ColorParameter, ColorParameterViewModel>
{
    public ColorParameterController(ColorParameter parameter) : base(parameter, new ColorParameterViewModel(parameter))
    { }

    internal override void SyncModel()
    {
        Model.Value = Parameter.Value;
    }

    public override void OnModelPropertyChanged(string property)
    {
        if (property == nameof(ColorParameterViewModel.Value))
        {
            Parameter.Value = Model.Value;
            OnValueChanged(Parameter.Value);
        }
    }
}

public partial class ColorParameterViewModel : ParameterViewModel
{
    public ColorParameterViewModel(ColorParameter parameter) : base(parameter)
    {
        // The tooltip is copied once here. SyncModel does not refresh it, so later changes on the
        // parameter do not reach the view.
        ToolTip = parameter.ToolTip;
    }

    [Reactive]
    public partial string Value { get; set; }
    
    [Reactive]
    public partial string ToolTip { get; set; }
}
