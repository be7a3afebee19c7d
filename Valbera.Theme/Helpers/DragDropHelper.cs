using System.Windows.Input;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Valbera.Theme.Helpers;

/// <summary>
/// Runs a command when files are dragged onto, off or dropped on a control. The command gets
/// <c>(object control, DragEventArgs e)</c>.
/// </summary>
public static class DragDropHelper
{
    public static readonly AttachedProperty<ICommand?> DropCommandProperty =
        AvaloniaProperty.RegisterAttached<InputElement, ICommand?>("DropCommand", typeof(DragDropHelper));

    public static readonly AttachedProperty<ICommand?> EnterCommandProperty =
        AvaloniaProperty.RegisterAttached<InputElement, ICommand?>("EnterCommand", typeof(DragDropHelper));

    public static readonly AttachedProperty<ICommand?> LeaveCommandProperty =
        AvaloniaProperty.RegisterAttached<InputElement, ICommand?>("LeaveCommand", typeof(DragDropHelper));

    static DragDropHelper()
    {
        Hook(DropCommandProperty, DragDrop.DropEvent);
        Hook(EnterCommandProperty, DragDrop.DragEnterEvent);
        Hook(LeaveCommandProperty, DragDrop.DragLeaveEvent);
    }

    private static void Hook(AttachedProperty<ICommand?> property, RoutedEvent<DragEventArgs> routedEvent)
    {
        property.Changed.AddClassHandler<InputElement>((element, change) =>
        {
            if (change.OldValue is not null) return;
            DragDrop.SetAllowDrop(element, true);
            element.AddHandler(routedEvent, (_, e) =>
            {
                var command = element.GetValue(property);
                var parameter = ((object)element, e);
                if (command?.CanExecute(parameter) == true) command.Execute(parameter);
            });
        });
    }

    public static ICommand? GetDropCommand(InputElement element) => element.GetValue(DropCommandProperty);
    public static void SetDropCommand(InputElement element, ICommand? value) => element.SetValue(DropCommandProperty, value);
    public static ICommand? GetEnterCommand(InputElement element) => element.GetValue(EnterCommandProperty);
    public static void SetEnterCommand(InputElement element, ICommand? value) => element.SetValue(EnterCommandProperty, value);
    public static ICommand? GetLeaveCommand(InputElement element) => element.GetValue(LeaveCommandProperty);
    public static void SetLeaveCommand(InputElement element, ICommand? value) => element.SetValue(LeaveCommandProperty, value);
}
