/*
 * Gives the no-internet screen a refresh command that reruns the connectivity check through the
 * shared InternetObservable.
 */
using System.Reactive;
using ReactiveUI;

namespace Valbera.ViewModels.Main.NoInternet;

public class NoInternetViewModel : ViewModelBase
{
    public NoInternetViewModel(InternetObservable internetObservable)
    {
        RefreshCommand = ReactiveCommand.CreateFromTask(internetObservable.RefreshAsync);
    }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
}
