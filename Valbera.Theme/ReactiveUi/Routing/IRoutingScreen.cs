namespace Valbera.Theme.ReactiveUi.Routing;

/// <summary>
/// A screen that hosts a navigation stack.
/// </summary>
public interface IRoutingScreen
{
    RoutedState Router { get; }
}
