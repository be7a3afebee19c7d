/*
 * Emits an item only after its own delay from delaySelector passes with no newer item arriving,
 * since Switch drops the pending single-item timer of the previous one.
 */
using System;
using System.Reactive.Linq;

namespace Valbera.Core.Utils
{
    public static class ReactiveExtensions
    {
        public static IObservable<T> ThrottleWithVariableDelay<T>(
            this IObservable<T> observable,
            Func<T, TimeSpan> delaySelector)
        {
            return observable.Select(
                e => Observable.Generate(
                    (i: 0, e),
                    x => x.i == 0, //we always emit once
                    x => (x.i + 1, x.e),
                    x => x.e,
                    x => delaySelector(x.e)
                )
            ).Switch();
        }
    }
}
