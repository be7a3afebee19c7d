/*
 * Hosts the control tree for a text parameter, typed to its TextParameterViewModel through
 * ReactiveUI.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Parameters.Text;

namespace Valbera.Views.Parameters.Text;

public partial class TextParameterView : ReactiveUserControl<TextParameterViewModel>
{
    public TextParameterView()
    {
        // Loads the paired XAML markup so its controls exist.
        InitializeComponent();
    }
}
