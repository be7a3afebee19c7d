/*
 * Code-behind for the font parameter view; the constructor only loads the markup and adds no
 * bindings.
 */
using Avalonia.Controls;
using Valbera.Theme.Controls;
using Valbera.ViewModels.Parameters.Font;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Parameters.Font;

public partial class FontParameterView : ReactiveUserControl<FontParameterViewModel>
{
    public FontParameterView()
    {
        InitializeComponent();
    }
}
