/*
 * Rx helpers for debugging and for managing subscription lifetime. Trace wraps a source in
 * Observable.Create, logs the chosen TraceEvents through a Serilog logger found in Splat's
 * Locator, and passes every notification on unchanged. SubscribeWeakly forwards items to a target
 * held only by a weak reference, and drops its subscription once that target is gone. BreakOnNext
 * stops in the debugger before each item is passed on.
 */
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using Splat;
using Serilog;

namespace Valbera.Utils
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Each member is a separate bit, so the values can be combined. The default for Trace is
        /// Next | Error, which is 1 | 2 = 3, and All is 31.
        /// </summary>
        [Flags]
        public enum TraceEvents : short
        {
            None = 0,
            Next = 1 << 0,
            Error = 1 << 1,
            Completed = 1 << 2,
            Subscribe = 1 << 3,
            Dispose = 1 << 4,
            All = Next | Error | Completed | Subscribe | Dispose
        }

        [Obsolete]
        public static IObservable<TSource> Trace<TSource>(this IObservable<TSource> source, object tag = null, TraceEvents traceflags = TraceEvents.Next | TraceEvents.Error,
                                                           [CallerMemberName] string callerMemberName = null,
                                                           [CallerFilePath] string callerFilePath = null)
        {
            // This requires every bit of flag to be set. With the default value 3, Subscribe (8)
            // gives 3 & 8 = 0, so subscribe events are not logged.
            bool HasTraceFlag(TraceEvents flag) => (traceflags & flag) == flag;
            var logger = Locator.Current.GetService<Serilog.ILogger>();
            // When no logger is registered, the source is returned as it is and nothing is
            // wrapped.
            if (logger == null) return source;
            return Observable.Create<TSource>(
                observer =>
                {
                    // The caller name and file come from the caller-info attributes at the call
                    // site. The :l format makes Serilog render the strings without quotes.
                    Action<string, object> trace = (m, v) => logger.Verbose("{caller:l}:{event:l}({value:l}) {file:l} {tag:l}", callerMemberName, m, v, callerFilePath, tag);

                    if (HasTraceFlag(TraceEvents.Subscribe))
                        trace("Subscribe", "");

                    // Each subscriber to the wrapped observable gets its own subscription to the
                    // source, and each notification is logged before it is forwarded.
                    var disposable = source.Subscribe(
                        v =>
                        {
                            if (HasTraceFlag(TraceEvents.Next))
                                trace("OnNext", v);

                            observer.OnNext(v);
                        },
                        e =>
                        {
                            if (HasTraceFlag(TraceEvents.Error))
                                trace("OnError", e.Message);

                            observer.OnError(e);
                        },
                        () =>
                        {
                            if (HasTraceFlag(TraceEvents.Completed))
                                trace("OnCompleted", "");

                            observer.OnCompleted();
                        }
                        );
                    return () =>
                    {
                        if (HasTraceFlag(TraceEvents.Dispose))
                            trace("Dispose", "");

                        disposable.Dispose();
                    };
                });
        }

        public static IDisposable SubscribeWeakly<TSource, TTarget>(
            this IObservable<TSource> source, 
            TTarget target, 
            Action<TTarget, TSource> onNext) where TTarget : class
        {
            // Only a weak reference is kept, so this subscription does not keep the target alive.
            var weakTarget = new WeakReference<TTarget>(target);
            // The onNext lambda must be able to dispose the subscription that is still being
            // created. If it was disposed before the assignment, SingleAssignmentDisposable
            // disposes the assigned subscription at once.
            var subscription = new SingleAssignmentDisposable();
            subscription.Disposable = source.Subscribe(item =>
            {
                if (weakTarget.TryGetTarget(out var t))
                {
                    onNext(t, item);
                }
                else
                {
                    // The target is checked only when an item arrives, so a collected target's
                    // subscription stays open until the next item.
                    subscription.Dispose();
                }
            });

            return subscription;

        }

        [Obsolete]
        public static IObservable<TSource> BreakOnNext<TSource>(
            this IObservable<TSource> source)
        {
            return Observable.Create<TSource>(
                observer =>
                {
                    var disposable = source.Subscribe(
                        v =>
                        {
                            // Execution breaks before the item reaches the observer, so the value
                            // can be inspected first.
                            Debugger.Break();
                            observer.OnNext(v);
                        },
                        e => { },
                        () => { }
                    );
                    return () =>
                    {
                        disposable.Dispose();
                    };
                });
        }
    }
}
