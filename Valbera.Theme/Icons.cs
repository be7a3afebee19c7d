using Avalonia.Controls;
using Avalonia.Media;

namespace Valbera.Theme;

// The icons of the message boxes and the logo: plain shapes standing in for the artwork.

public class AlertIcon : PathIcon
{
    public AlertIcon()
    {
        Data = Geometry.Parse("M12,2 L23,21 L1,21 Z M11,9 L13,9 L13,15 L11,15 Z M11,17 L13,17 L13,19 L11,19 Z");
        Foreground = Brushes.DarkOrange;
    }
}

public class BugIcon : PathIcon
{
    public BugIcon()
    {
        Data = Geometry.Parse("M12,5 A6,7 0 1 1 11.99,5 Z M3,10 L7,11 M3,16 L7,15 M21,10 L17,11 M21,16 L17,15 M9,4 L10,6 M15,4 L14,6");
        Foreground = Brushes.IndianRed;
    }
}

public class ValberaIcon : PathIcon
{
    public ValberaIcon()
    {
        Data = Geometry.Parse("M2,3 L7,3 L12,16 L17,3 L22,3 L14,21 L10,21 Z");
        Foreground = new SolidColorBrush(Color.Parse("#FF1F6FEB"));
    }
}

/// <summary>
/// The product logo: the mark and the name.
/// </summary>
public class LogoIcon : StackPanel
{
    public LogoIcon()
    {
        Orientation = Avalonia.Layout.Orientation.Horizontal;
        Spacing = 8;
        Children.Add(new ValberaIcon { Width = 36, Height = 36 });
        Children.Add(new TextBlock { Text = "Valbera", FontSize = 30, FontWeight = FontWeight.Bold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
    }
}
