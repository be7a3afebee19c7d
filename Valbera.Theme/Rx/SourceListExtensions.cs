using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using DynamicData;

namespace Valbera.Theme.Rx;

public static class SourceListExtensions
{
    /// <summary>
    /// Keeps the property <paramref name="index"/> of each item equal to the item's position in
    /// the list, after every change. The properties are set on <paramref name="uiScheduler"/>.
    /// </summary>
    public static IDisposable EnsureIndex<T>(this ISourceList<T> source, Expression<Func<T, int>> index, IScheduler uiScheduler)
    {
        var property = (PropertyInfo)((MemberExpression)index.Body).Member;
        return source.Connect()
            .ObserveOn(uiScheduler)
            .Subscribe(_ =>
            {
                var items = source.Items.ToList();
                for (var i = 0; i < items.Count; i++)
                {
                    if (!Equals(property.GetValue(items[i]), i)) property.SetValue(items[i], i);
                }
            });
    }
}
