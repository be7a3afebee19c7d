using System;
using System.Reactive.Concurrency;
using System.Runtime.ExceptionServices;
using ReactiveUI;

namespace Valbera
{
    /// <summary>
    /// A singleton sink for ReactiveUI errors. A non-null Target gets every error; otherwise the
    /// error is rethrown later on the main thread.
    /// </summary>
    public sealed class ReactiveExceptions : IObserver<Exception>
    {
        private ReactiveExceptions()
        {
        }

        public static readonly ReactiveExceptions Instance = new ReactiveExceptions();

        /// <summary>
        /// Static and unsynchronised; set it before errors can arrive, or early errors take the
        /// rethrow path.
        /// </summary>
        public static IObserver<Exception> Target { get; set; }

        public void OnNext(Exception value)
        {
            if (Target != null)
            {
                Target.OnNext(value);
                return;
            }

            // ReactiveUI may call this from a render/layout path where rethrowing would go through
            // AppDomain.UnhandledException and try to bring up an Avalonia MessageBox reentrantly.
            // Schedule the surfaced exception after the current render/layout work has returned.
            RxSchedulers.MainThreadScheduler.Schedule(() => ExceptionDispatchInfo.Capture(value).Throw());
        }

        public void OnError(Exception error)
        {
            // Errors are treated the same as values, so the sink never terminates.
            OnNext(error);
        }

        public void OnCompleted()
        {
        }
    }
}
