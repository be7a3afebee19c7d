/*
 * Code-behind for an Avalonia user control that only loads its XAML markup.
 */
using Avalonia.Controls;

namespace Valbera.Views.Banners;

public partial class Banner : UserControl
{
    public Banner()
    {
        InitializeComponent();
    }
}
