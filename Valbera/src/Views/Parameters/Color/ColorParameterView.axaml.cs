/*
 * Avalonia code-behind for a view whose typed ViewModel is a ColorParameterViewModel.
 */
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Parameters.Color;

namespace Valbera.Views.Parameters.Color;

public partial class ColorParameterView : ReactiveUserControl<ColorParameterViewModel>
{
    public ColorParameterView()
    {
        // Builds the controls declared in the paired axaml markup.
        this.InitializeComponent();
    }
}
