namespace Valbera.Theme.ReactiveUi.Routing;

/// <summary>
/// A view model that can be shown by a <see cref="RoutedState"/>.
/// </summary>
public interface IRoutingViewModel
{
    /// <summary>
    /// The screen whose router shows this view model.
    /// </summary>
    IRoutingScreen HostScreen { get; }

    /// <summary>
    /// The part of the router's full url that stands for this view model.
    /// </summary>
    string UrlPathSegment { get; }
}
