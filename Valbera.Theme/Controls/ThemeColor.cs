using Avalonia.Media;

namespace Valbera.Theme.Controls;

/// <summary>
/// The colour an ActionCard, Chip or Coin takes through its Theme property.
/// </summary>
public enum ThemeColor
{
    Blue,
    Pink,
    Turquoise,
    Gray
}

public static class ThemeColors
{
    private static readonly IBrush Blue = new SolidColorBrush(Color.Parse("#FF2F80ED"));
    private static readonly IBrush Pink = new SolidColorBrush(Color.Parse("#FFE8467C"));
    private static readonly IBrush Turquoise = new SolidColorBrush(Color.Parse("#FF1FB8AE"));
    private static readonly IBrush Gray = new SolidColorBrush(Color.Parse("#FF9A9A9A"));

    public static IBrush ToBrush(this ThemeColor color) => color switch
    {
        ThemeColor.Pink => Pink,
        ThemeColor.Turquoise => Turquoise,
        ThemeColor.Gray => Gray,
        _ => Blue
    };
}
