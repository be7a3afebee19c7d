using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace Valbera.Theme.Helpers;

/// <summary>
/// An icon drawn before a button's content.
/// </summary>
public static class ButtonHelper
{
    public static readonly AttachedProperty<Geometry?> IconProperty =
        AvaloniaProperty.RegisterAttached<Button, Geometry?>("Icon", typeof(ButtonHelper));

    public static readonly AttachedProperty<double> IconSizeProperty =
        AvaloniaProperty.RegisterAttached<Button, double>("IconSize", typeof(ButtonHelper), 16);

    static ButtonHelper()
    {
        IconProperty.Changed.AddClassHandler<Button>((button, _) => Apply(button));
        IconSizeProperty.Changed.AddClassHandler<Button>((button, _) => Apply(button));
    }

    private static void Apply(Button button)
    {
        var icon = GetIcon(button);
        var size = GetIconSize(button);
        button.ContentTemplate = icon is null ? null : new FuncDataTemplate<object?>((content, _) =>
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            panel.Children.Add(new PathIcon { Data = icon, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center });
            if (content is not null)
                panel.Children.Add(content as Control ?? new TextBlock { Text = content.ToString(), VerticalAlignment = VerticalAlignment.Center });
            return panel;
        }, supportsRecycling: false);
    }

    public static Geometry? GetIcon(Button button) => button.GetValue(IconProperty);
    public static void SetIcon(Button button, Geometry? value) => button.SetValue(IconProperty, value);
    public static double GetIconSize(Button button) => button.GetValue(IconSizeProperty);
    public static void SetIconSize(Button button, double value) => button.SetValue(IconSizeProperty, value);
}
