/*
 * Reactive control with an OptionsParameterViewModel as its typed ViewModel; the constructor loads
 * the control's axaml-defined layout.
 */
using ReactiveUI.Avalonia;

namespace Valbera.Views.Parameters.Options;

public partial class OptionsParameterView : ReactiveUserControl<ViewModels.Parameters.Options.OptionsParameterViewModel>
{
    public OptionsParameterView()
    {
        InitializeComponent();
    }
}
