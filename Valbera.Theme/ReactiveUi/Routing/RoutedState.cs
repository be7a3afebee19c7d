using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using RxVoid = ReactiveUI.Primitives.RxVoid;

namespace Valbera.Theme.ReactiveUi.Routing;

/// <summary>
/// The navigation stack of a screen. The last view model of <see cref="NavigationSource"/> is the
/// one shown.
/// </summary>
public class RoutedState : ReactiveObject
{
    public RoutedState()
    {
        NavigateBack = new RoutedCommand<RxVoid, RxVoid>(_ =>
        {
            if (NavigationSource.Count > 0) NavigationSource.RemoveAt(NavigationSource.Count - 1);
            return RxVoid.Default;
        }, Observable.Defer(() => NavigationChanged.Select(_ => NavigationSource.Count > 1).StartWith(NavigationSource.Count > 1)).DistinctUntilChanged());
        Navigate = new RoutedCommand<IRoutingViewModel, IRoutingViewModel>(viewModel =>
        {
            NavigationSource.Add(viewModel);
            return viewModel;
        }, Observable.Return(true));
    }

    /// <summary>
    /// The navigation stack, bottom first.
    /// </summary>
    public SourceList<IRoutingViewModel> NavigationSource { get; } = new();

    /// <summary>
    /// Emits on each change of the stack.
    /// </summary>
    public IObservable<IChangeSet<IRoutingViewModel>> NavigationChanged => NavigationSource.Connect();

    /// <summary>
    /// The view model on top of the stack: the current one first, then each change.
    /// </summary>
    public IObservable<IRoutingViewModel?> CurrentObservable =>
        Observable.Defer(() => NavigationChanged.Select(_ => Current).StartWith(Current)).DistinctUntilChanged();

    public IRoutingViewModel? Current => NavigationSource.Count == 0 ? null : NavigationSource.Items[NavigationSource.Count - 1];

    /// <summary>
    /// Pushes a view model on the stack.
    /// </summary>
    public ReactiveCommand<IRoutingViewModel, IRoutingViewModel> Navigate { get; }

    /// <summary>
    /// Pops the top view model; it can run while more than one is on the stack.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> NavigateBack { get; }

    /// <summary>
    /// Starts a set of stack changes that <see cref="RoutedStateEdit.Execute"/> applies in one change.
    /// </summary>
    public RoutedStateEdit Edit() => new(this);

    /// <summary>
    /// True when a T is the view model shown.
    /// </summary>
    public bool IsShowing<T>() => Current is T;

    /// <summary>
    /// The url segments of the stack joined by '/', on each change.
    /// </summary>
    public IObservable<string> GetFullUrlObservable() =>
        Observable.Defer(() => NavigationChanged.Select(_ => FullUrl).StartWith(FullUrl)).DistinctUntilChanged();

    private string FullUrl => string.Join("/", NavigationSource.Items.Select(e => e.UrlPathSegment));
}
