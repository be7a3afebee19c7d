/*
 * Code-behind for an Avalonia user control; construction loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Valbera.Views.Main.RecipeEditor;

public partial class OptionsList : UserControl
{
    public OptionsList()
    {
        InitializeComponent();
    }
}
