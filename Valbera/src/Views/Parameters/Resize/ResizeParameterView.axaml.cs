/*
 * Avalonia view for ResizeParameterViewModel, typed through ReactiveUserControl for ReactiveUI
 * bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Valbera.Theme;
using Valbera.ViewModels.Parameters.Resize;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Parameters.Resize;

public partial class ResizeParameterView : ReactiveUserControl<ResizeParameterViewModel>
{
    public ResizeParameterView()
    {
        // Loads the paired XAML layout; its named controls do not exist before this call.
        this.InitializeComponent();
    }
}
