using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Valbera.Theme.Utils;

public static class AvaloniaUtils
{
    /// <summary>
    /// The window the user works in: the active window of the desktop application, else its main
    /// window; null without a desktop lifetime.
    /// </summary>
    public static Window? GetWindow()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return null;
        return desktop.Windows.FirstOrDefault(e => e.IsActive) ?? desktop.MainWindow;
    }

    /// <summary>
    /// Moves a collection-changed handler from an items property's old value to its new one.
    /// </summary>
    public static void MoveCollectionChanged(this AvaloniaPropertyChangedEventArgs change, NotifyCollectionChangedEventHandler handler)
    {
        if (change.OldValue is INotifyCollectionChanged old)
            old.CollectionChanged -= handler;
        if (change.NewValue is INotifyCollectionChanged items)
            items.CollectionChanged += handler;
    }
}
