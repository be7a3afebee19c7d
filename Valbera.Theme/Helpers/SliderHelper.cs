using Avalonia;
using Avalonia.Controls;

namespace Valbera.Theme.Helpers;

/// <summary>
/// Shows a slider's value in its tool tip, formatted by <see cref="ToolTipStringFormatProperty"/>
/// (a string.Format pattern such as "{0:0}%").
/// </summary>
public static class SliderHelper
{
    public static readonly AttachedProperty<bool> ShowValueToolTipProperty =
        AvaloniaProperty.RegisterAttached<Slider, bool>("ShowValueToolTip", typeof(SliderHelper));

    public static readonly AttachedProperty<string?> ToolTipStringFormatProperty =
        AvaloniaProperty.RegisterAttached<Slider, string?>("ToolTipStringFormat", typeof(SliderHelper));

    static SliderHelper()
    {
        ShowValueToolTipProperty.Changed.AddClassHandler<Slider>((slider, _) =>
        {
            slider.PropertyChanged += (_, e) =>
            {
                if (e.Property == Slider.ValueProperty || e.Property == ToolTipStringFormatProperty) Update(slider);
            };
            Update(slider);
        });
    }

    private static void Update(Slider slider)
    {
        if (!GetShowValueToolTip(slider)) return;
        var format = GetToolTipStringFormat(slider);
        ToolTip.SetTip(slider, string.IsNullOrEmpty(format) ? slider.Value.ToString("0.##") : string.Format(format, slider.Value));
    }

    public static bool GetShowValueToolTip(Slider slider) => slider.GetValue(ShowValueToolTipProperty);
    public static void SetShowValueToolTip(Slider slider, bool value) => slider.SetValue(ShowValueToolTipProperty, value);
    public static string? GetToolTipStringFormat(Slider slider) => slider.GetValue(ToolTipStringFormatProperty);
    public static void SetToolTipStringFormat(Slider slider, string? value) => slider.SetValue(ToolTipStringFormatProperty, value);
}
