using DynamicData;

namespace Valbera.Theme.ReactiveUi.Routing;

/// <summary>
/// A list of stack changes, applied by <see cref="Execute"/> in one edit, so the screen shows
/// only the end result.
/// </summary>
public class RoutedStateEdit
{
    private readonly RoutedState _state;
    private readonly List<Action<IExtendedList<IRoutingViewModel>>> _steps = new();
    private readonly List<Func<IReadOnlyList<IRoutingViewModel>, bool>> _conditions = new();

    internal RoutedStateEdit(RoutedState state)
    {
        _state = state;
    }

    public RoutedStateEdit Push(params IEnumerable<IRoutingViewModel> viewModels)
    {
        var items = viewModels.ToArray();
        _steps.Add(list => list.AddRange(items));
        return this;
    }

    public RoutedStateEdit Pop()
    {
        _steps.Add(list =>
        {
            if (list.Count > 0) list.RemoveAt(list.Count - 1);
        });
        return this;
    }

    /// <summary>
    /// Pops every view model above the last T; does nothing when no T is on the stack.
    /// </summary>
    public RoutedStateEdit PopTo<T>()
    {
        _steps.Add(list =>
        {
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] is not T) continue;
                list.RemoveRange(i + 1, list.Count - i - 1);
                return;
            }
        });
        return this;
    }

    public RoutedStateEdit Clear()
    {
        _steps.Add(list => list.Clear());
        return this;
    }

    /// <summary>
    /// The whole edit is skipped when a T is already on the stack.
    /// </summary>
    public RoutedStateEdit IfNotStack<T>()
    {
        _conditions.Add(items => !items.Any(e => e is T));
        return this;
    }

    public void Execute()
    {
        if (!_conditions.All(condition => condition(_state.NavigationSource.Items))) return;
        _state.NavigationSource.Edit(list =>
        {
            foreach (var step in _steps) step(list);
        });
    }
}
