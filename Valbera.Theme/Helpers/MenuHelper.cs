using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace Valbera.Theme.Helpers;

/// <summary>
/// Builds a window's native menu from menu item view models: each item's Header ("-" for a
/// separator), Command (run with the item as parameter) and Items are read by name.
/// </summary>
public static class MenuHelper
{
    public static readonly AttachedProperty<IEnumerable?> ItemsProperty =
        AvaloniaProperty.RegisterAttached<Window, IEnumerable?>("Items", typeof(MenuHelper));

    static MenuHelper()
    {
        ItemsProperty.Changed.AddClassHandler<Window>((window, change) =>
            NativeMenu.SetMenu(window, change.NewValue is IEnumerable items ? Build(items) : null));
    }

    private static NativeMenu Build(IEnumerable items)
    {
        var menu = new NativeMenu();
        foreach (var item in items)
        {
            var type = item.GetType();
            var header = type.GetProperty("Header")?.GetValue(item) as string;
            if (header == "-")
            {
                menu.Items.Add(new NativeMenuItemSeparator());
                continue;
            }
            var menuItem = new NativeMenuItem(header ?? "")
            {
                Command = type.GetProperty("Command")?.GetValue(item) as ICommand,
                CommandParameter = item
            };
            if (type.GetProperty("Items")?.GetValue(item) is IEnumerable children)
                menuItem.Menu = Build(children);
            menu.Items.Add(menuItem);
        }
        return menu;
    }

    public static IEnumerable? GetItems(Window window) => window.GetValue(ItemsProperty);
    public static void SetItems(Window window, IEnumerable? value) => window.SetValue(ItemsProperty, value);
}
