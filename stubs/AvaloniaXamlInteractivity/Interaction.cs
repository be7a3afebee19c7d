// Stand-in for the Avalonia.Xaml.Interactivity library (not its code): behaviors and triggers attached to a
// control through Interaction.Behaviors, with only the members Valbera's views and theme use.
using Avalonia.Collections;
using Avalonia.Controls;

namespace Avalonia.Xaml.Interactivity;

/// <summary>Something a trigger runs.</summary>
public interface IAction
{
    object? Execute(object? sender, object? parameter);
}

/// <summary>The behaviors attached to a control; each attaches when both are known.</summary>
public class BehaviorCollection : AvaloniaList<Behavior>
{
    private AvaloniaObject? _associatedObject;

    public BehaviorCollection()
    {
        CollectionChanged += (_, e) =>
        {
            if (_associatedObject is null) return;
            foreach (Behavior behavior in e.OldItems ?? Array.Empty<Behavior>()) behavior.Detach();
            foreach (Behavior behavior in e.NewItems ?? Array.Empty<Behavior>()) behavior.Attach(_associatedObject);
        };
    }

    internal void Attach(AvaloniaObject associatedObject)
    {
        _associatedObject = associatedObject;
        foreach (var behavior in this) behavior.Attach(associatedObject);
    }
}

/// <summary>The actions a trigger runs.</summary>
public class ActionCollection : AvaloniaList<AvaloniaObject>
{
}

public static class Interaction
{
    public static readonly AttachedProperty<BehaviorCollection?> BehaviorsProperty =
        AvaloniaProperty.RegisterAttached<AvaloniaObject, BehaviorCollection?>("Behaviors", typeof(Interaction));

    public static BehaviorCollection GetBehaviors(AvaloniaObject obj)
    {
        var behaviors = obj.GetValue(BehaviorsProperty);
        if (behaviors is null)
        {
            behaviors = new BehaviorCollection();
            obj.SetValue(BehaviorsProperty, behaviors);
            behaviors.Attach(obj);
        }
        return behaviors;
    }

    public static void SetBehaviors(AvaloniaObject obj, BehaviorCollection? value)
    {
        obj.SetValue(BehaviorsProperty, value);
        value?.Attach(obj);
    }

    /// <summary>Runs each action with the sender and the parameter (for example the event's arguments).</summary>
    public static IEnumerable<object?> ExecuteActions(object? sender, ActionCollection? actions, object? parameter)
        => (actions ?? []).OfType<IAction>().Select(action => action.Execute(sender, parameter)).ToList();
}

/// <summary>
/// A behavior takes its data context from the control it is attached to, so its properties can bind to the
/// control's view model.
/// </summary>
public abstract class Behavior : StyledElement
{
    public AvaloniaObject? AssociatedObject { get; private set; }

    private IDisposable? _dataContext;

    internal void Attach(AvaloniaObject associatedObject)
    {
        if (ReferenceEquals(AssociatedObject, associatedObject)) return;
        AssociatedObject = associatedObject;
        if (associatedObject is StyledElement element)
            _dataContext = this.Bind(DataContextProperty, element.GetObservable(DataContextProperty));
        OnAttached();
    }

    internal void Detach()
    {
        OnDetaching();
        _dataContext?.Dispose();
        AssociatedObject = null;
    }

    protected virtual void OnAttached()
    {
    }

    protected virtual void OnDetaching()
    {
    }
}

public abstract class Behavior<T> : Behavior where T : AvaloniaObject
{
    public new T? AssociatedObject => base.AssociatedObject as T;
}

/// <summary>A behavior that runs its actions when something happens; its actions share its data context.</summary>
public abstract class Trigger<T> : Behavior<T> where T : AvaloniaObject
{
    public ActionCollection Actions { get; } = new();

    protected Trigger()
    {
        Actions.CollectionChanged += (_, e) =>
        {
            foreach (var action in (e.NewItems ?? Array.Empty<object>()).OfType<StyledElement>())
                action.Bind(DataContextProperty, this.GetObservable(DataContextProperty));
        };
    }
}
