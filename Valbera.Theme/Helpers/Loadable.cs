using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Controls;
using ReactiveUI.Avalonia;

namespace Valbera.Theme.Helpers;

/// <summary>
/// A view model whose view must be loaded (laid out) before some work can run on it.
/// </summary>
public interface ILoadable
{
    /// <summary>
    /// Emits true when the view is loaded and false when it is unloaded.
    /// </summary>
    Subject<bool> IsLoadedObservable { get; }

    bool IsLoaded { get; set; }
}

public static class LoadableExtensions
{
    private static readonly Dictionary<(ILoadable, string), IDisposable> _pending = new();

    /// <summary>
    /// True when the view is loaded, so the caller goes on now. Otherwise <paramref name="action"/>
    /// runs once the view loads and false is returned; a later call with the same key replaces the
    /// one waiting.
    /// </summary>
    public static bool WhenLoaded(this ILoadable loadable, Action action, string? key = null)
    {
        if (loadable.IsLoaded) return true;

        var pendingKey = (loadable, key ?? action.Method.Name);
        lock (_pending)
        {
            if (_pending.Remove(pendingKey, out var previous)) previous.Dispose();
            _pending[pendingKey] = loadable.IsLoadedObservable.Where(e => e).Take(1).Subscribe(_ =>
            {
                lock (_pending) _pending.Remove(pendingKey);
                action();
            });
        }
        return false;
    }

    /// <summary>
    /// Tells the view model when this view is loaded and unloaded.
    /// </summary>
    public static void Loadable<T>(this ReactiveUserControl<T> view) where T : class, ILoadable
    {
        view.Loaded += (_, _) => SetLoaded(view.ViewModel, true);
        view.Unloaded += (_, _) => SetLoaded(view.ViewModel, false);
    }

    private static void SetLoaded(ILoadable? loadable, bool loaded)
    {
        if (loadable is null) return;
        loadable.IsLoaded = loaded;
        loadable.IsLoadedObservable.OnNext(loaded);
    }
}
