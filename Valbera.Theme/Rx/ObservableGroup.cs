using System.Collections.ObjectModel;
using DynamicData;

namespace Valbera.Theme.Rx;

/// <summary>
/// A group of a DynamicData GroupOn, its items kept sorted in a collection the UI can bind to.
/// </summary>
public class ObservableGroup<TObject, TKey> : IDisposable
{
    private readonly IDisposable _subscription;
    private readonly ReadOnlyObservableCollection<TObject> _items;

    public ObservableGroup(IGroup<TObject, TKey> group, IComparer<TObject> comparer)
    {
        Key = group.GroupKey;
        _subscription = group.List.Connect().Sort(comparer).Bind(out _items).Subscribe();
    }

    public TKey Key { get; }

    public ReadOnlyObservableCollection<TObject> Items => _items;

    public void Dispose() => _subscription.Dispose();
}
