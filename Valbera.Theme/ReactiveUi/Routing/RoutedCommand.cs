using System.Reactive.Linq;
using ReactiveUI;

namespace Valbera.Theme.ReactiveUi.Routing;

/// <summary>
/// A command that runs when Execute is called, whether or not the result is subscribed: the
/// router's commands are called as <c>Router.Navigate.Execute(viewModel)</c> and not subscribed.
/// </summary>
internal sealed class RoutedCommand<TParam, TResult>(Func<TParam, TResult> execute, IObservable<bool> canExecute)
    : ReactiveCommand<TParam, TResult>(p => Observable.Return(execute(p)), canExecute, RxSchedulers.MainThreadScheduler)
{
    public override IObservable<TResult> Execute(TParam parameter)
    {
        var result = base.Execute(parameter).Replay();
        result.Connect();
        return result;
    }

    public override IObservable<TResult> Execute() => Execute(default!);
}
