using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;

namespace Valbera.Theme.Behaviors;

/// <summary>
/// Runs its actions, with the pointer event, on a right click made while
/// <see cref="KeyModifiers"/> are held.
/// </summary>
public class RightClickEventTrigger : Trigger<Control>
{
    public static readonly StyledProperty<KeyModifiers> KeyModifiersProperty =
        AvaloniaProperty.Register<RightClickEventTrigger, KeyModifiers>(nameof(KeyModifiers));

    public KeyModifiers KeyModifiers
    {
        get => GetValue(KeyModifiersProperty);
        set => SetValue(KeyModifiersProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject?.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
    }

    protected override void OnDetaching()
    {
        AssociatedObject?.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        base.OnDetaching();
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Right || e.KeyModifiers != KeyModifiers) return;
        Interaction.ExecuteActions(AssociatedObject, Actions, e);
    }
}
