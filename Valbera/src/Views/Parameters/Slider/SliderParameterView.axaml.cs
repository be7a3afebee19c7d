/*
 * Hosts a view typed to SliderParameterViewModel through ReactiveUI's Avalonia user control.
 */
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Parameters.Slider;

namespace Valbera.Views.Parameters.Slider;

public partial class SliderParameterView : ReactiveUserControl<SliderParameterViewModel>
{
    public SliderParameterView()
    {
        // Loads the paired XAML layout, so named controls exist only afterward.
        InitializeComponent();
    }
}
