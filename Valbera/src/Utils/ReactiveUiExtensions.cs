using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using ReactiveUI.Binding;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Disposables;
using RxLinq = ReactiveUI.Primitives.LinqExtensions;

namespace Valbera;

/// <summary>
/// ReactiveUI 26 runs on its own primitives: its schedulers (RxSchedulers) are sequencers and
/// WhenActivated hands over a MultipleDisposable, where the app calls System.Reactive's ObserveOn and
/// SubscribeOn and collects an activation's subscriptions in a CompositeDisposable. These take
/// ReactiveUI's kinds and hand them to its own operators; being in the app's root namespace, they
/// are found before System.Reactive's and ReactiveUI's.
/// </summary>
internal static class ReactiveUiExtensions
{
    public static IObservable<T> ObserveOn<T>(this IObservable<T> source, ISequencer sequencer) =>
        RxLinq.ObserveOn(source, sequencer);

    public static IObservable<T> SubscribeOn<T>(this IObservable<T> source, ISequencer sequencer) =>
        RxLinq.SubscribeOn(source, sequencer);

    /// <summary>System.Reactive's Switch, which ReactiveUI's binding extension of the same name would shadow.</summary>
    public static IObservable<T> Switch<T>(this IObservable<IObservable<T>> sources) =>
        System.Reactive.Linq.Observable.Switch(sources);

    /// <summary>Activates each view model; disposing the result deactivates them all.</summary>
    public static IDisposable Activate<T>(this IEnumerable<T> viewModels) where T : IActivatableViewModel =>
        new CompositeDisposable(viewModels.Select(vm => vm.Activator.Activate()).ToList());

    public static IDisposable Schedule(this ISequencer sequencer, Action action) =>
        SequencerExtensions.Schedule(sequencer, action);

    public static IDisposable Schedule(this ISequencer sequencer, TimeSpan dueTime, Action action) =>
        SequencerExtensions.Schedule(sequencer, dueTime, action);

    /// <summary>A System.Reactive scheduler that runs its work on the sequencer, for the operators that take one.</summary>
    public static IScheduler AsScheduler(this ISequencer sequencer) => new SequencerScheduler(sequencer);

    private sealed class SequencerScheduler(ISequencer sequencer) : LocalScheduler
    {
        public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            var work = new SingleAssignmentDisposable();
            var scheduled = SequencerExtensions.Schedule(sequencer, Scheduler.Normalize(dueTime), () =>
            {
                if (!work.IsDisposed) work.Disposable = action(this, state);
            });
            return new CompositeDisposable(scheduled, work);
        }
    }

    /// <summary>Runs <paramref name="block"/> on each activation; what it adds is disposed on deactivation.</summary>
    public static IDisposable WhenActivated(this IActivatableView view, Action<CompositeDisposable> block) =>
        ViewForMixins.WhenActivated(view, (MultipleDisposable d) => d.Add(Collect(block)));

    /// <inheritdoc cref="WhenActivated(IActivatableView, Action{CompositeDisposable})"/>
    public static void WhenActivated(this IActivatableViewModel viewModel, Action<CompositeDisposable> block) =>
        ViewForMixins.WhenActivated(viewModel, (MultipleDisposable d) => d.Add(Collect(block)));

    private static CompositeDisposable Collect(Action<CompositeDisposable> block)
    {
        var disposables = new CompositeDisposable();
        block(disposables);
        return disposables;
    }
}
