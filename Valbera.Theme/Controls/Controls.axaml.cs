using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Valbera.Theme.Controls;

/// <summary>
/// The templates of the theme's controls; an application adds it to its styles.
/// </summary>
public class ControlStyles : Styles
{
    public ControlStyles()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
