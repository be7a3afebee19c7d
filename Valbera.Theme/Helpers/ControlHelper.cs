using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace Valbera.Theme.Helpers;

/// <summary>
/// Background and foreground a templated control takes while the pointer is over it or presses it.
/// </summary>
public static class ControlHelper
{
    public static readonly AttachedProperty<IBrush?> PointerOverBackgroundProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, IBrush?>("PointerOverBackground", typeof(ControlHelper));

    public static readonly AttachedProperty<IBrush?> PointerOverForegroundProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, IBrush?>("PointerOverForeground", typeof(ControlHelper));

    public static readonly AttachedProperty<IBrush?> PressedBackgroundProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, IBrush?>("PressedBackground", typeof(ControlHelper));

    public static readonly AttachedProperty<IBrush?> PressedForegroundProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, IBrush?>("PressedForeground", typeof(ControlHelper));

    private static readonly AttachedProperty<IDisposable?> AppliedProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, IDisposable?>("Applied", typeof(ControlHelper));

    static ControlHelper()
    {
        foreach (var property in new[] { PointerOverBackgroundProperty, PointerOverForegroundProperty, PressedBackgroundProperty, PressedForegroundProperty })
            property.Changed.AddClassHandler<TemplatedControl>((control, _) => Watch(control));
    }

    private static void Watch(TemplatedControl control)
    {
        if (control.IsSet(AppliedProperty)) return;
        control.SetValue(AppliedProperty, null);
        control.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsPointerOverProperty || e.Property.Name == "IsPressed") Update(control);
        };
    }

    private static void Update(TemplatedControl control)
    {
        control.GetValue(AppliedProperty)?.Dispose();
        var pressed = control.Classes.Contains(":pressed");
        var over = control.IsPointerOver;
        var background = pressed ? GetPressedBackground(control) : over ? GetPointerOverBackground(control) : null;
        var foreground = pressed ? GetPressedForeground(control) : over ? GetPointerOverForeground(control) : null;
        var set = new List<IDisposable?>();
        if (background is not null) set.Add(control.SetValue(TemplatedControl.BackgroundProperty, background, BindingPriority.StyleTrigger));
        if (foreground is not null) set.Add(control.SetValue(TemplatedControl.ForegroundProperty, foreground, BindingPriority.StyleTrigger));
        control.SetValue(AppliedProperty, new Disposable(set));
    }

    private sealed class Disposable(List<IDisposable?> items) : IDisposable
    {
        public void Dispose() => items.ForEach(e => e?.Dispose());
    }

    public static IBrush? GetPointerOverBackground(TemplatedControl c) => c.GetValue(PointerOverBackgroundProperty);
    public static void SetPointerOverBackground(TemplatedControl c, IBrush? v) => c.SetValue(PointerOverBackgroundProperty, v);
    public static IBrush? GetPointerOverForeground(TemplatedControl c) => c.GetValue(PointerOverForegroundProperty);
    public static void SetPointerOverForeground(TemplatedControl c, IBrush? v) => c.SetValue(PointerOverForegroundProperty, v);
    public static IBrush? GetPressedBackground(TemplatedControl c) => c.GetValue(PressedBackgroundProperty);
    public static void SetPressedBackground(TemplatedControl c, IBrush? v) => c.SetValue(PressedBackgroundProperty, v);
    public static IBrush? GetPressedForeground(TemplatedControl c) => c.GetValue(PressedForegroundProperty);
    public static void SetPressedForeground(TemplatedControl c, IBrush? v) => c.SetValue(PressedForegroundProperty, v);
}
