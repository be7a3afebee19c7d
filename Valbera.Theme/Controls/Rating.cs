using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;

namespace Valbera.Theme.Controls;

/// <summary>
/// Five stars; clicking the n-th runs RatedCommand with n (1 to 5). Hovering fills the stars up to
/// the one under the pointer; ToolTip1 to ToolTip5 are the stars' tips.
/// </summary>
public class Rating : TemplatedControl
{
    private static readonly IBrush StarOn = new SolidColorBrush(Color.Parse("#FFF5B301"));
    private static readonly IBrush StarOff = new SolidColorBrush(Color.Parse("#FFC8C8C8"));

    public static readonly StyledProperty<ICommand?> RatedCommandProperty =
        AvaloniaProperty.Register<Rating, ICommand?>(nameof(RatedCommand));

    public static readonly StyledProperty<string?> ToolTip1Property = AvaloniaProperty.Register<Rating, string?>(nameof(ToolTip1));
    public static readonly StyledProperty<string?> ToolTip2Property = AvaloniaProperty.Register<Rating, string?>(nameof(ToolTip2));
    public static readonly StyledProperty<string?> ToolTip3Property = AvaloniaProperty.Register<Rating, string?>(nameof(ToolTip3));
    public static readonly StyledProperty<string?> ToolTip4Property = AvaloniaProperty.Register<Rating, string?>(nameof(ToolTip4));
    public static readonly StyledProperty<string?> ToolTip5Property = AvaloniaProperty.Register<Rating, string?>(nameof(ToolTip5));

    private readonly List<TextBlock> _stars = new();

    public ICommand? RatedCommand { get => GetValue(RatedCommandProperty); set => SetValue(RatedCommandProperty, value); }
    public string? ToolTip1 { get => GetValue(ToolTip1Property); set => SetValue(ToolTip1Property, value); }
    public string? ToolTip2 { get => GetValue(ToolTip2Property); set => SetValue(ToolTip2Property, value); }
    public string? ToolTip3 { get => GetValue(ToolTip3Property); set => SetValue(ToolTip3Property, value); }
    public string? ToolTip4 { get => GetValue(ToolTip4Property); set => SetValue(ToolTip4Property, value); }
    public string? ToolTip5 { get => GetValue(ToolTip5Property); set => SetValue(ToolTip5Property, value); }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        _stars.Clear();
        var panel = e.NameScope.Find<StackPanel>("PART_Stars");
        if (panel is null)
            return;
        panel.Children.Clear();
        var tips = new[] { ToolTip1Property, ToolTip2Property, ToolTip3Property, ToolTip4Property, ToolTip5Property };
        for (var i = 1; i <= 5; i++)
        {
            var value = i;
            var star = new TextBlock
            {
                Text = "★",
                FontSize = 20,
                Padding = new Thickness(1, 0),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Foreground = StarOff
            };
            star.Bind(ToolTip.TipProperty, this.GetObservable(tips[i - 1]));
            star.PointerEntered += (_, _) => Highlight(value);
            star.PointerExited += (_, _) => Highlight(0);
            star.PointerReleased += (_, _) =>
            {
                if (RatedCommand?.CanExecute(value) == true)
                    RatedCommand.Execute(value);
            };
            panel.Children.Add(star);
            _stars.Add(star);
        }
    }

    private void Highlight(int upTo)
    {
        for (var i = 0; i < _stars.Count; i++)
            _stars[i].Foreground = i < upTo ? StarOn : StarOff;
    }
}
