/*
 * Implements IShowLoading as a no-op: ShowLoading ignores its label, progress and cancellation
 * source, and returns Disposable.Empty, so disposing the result does nothing.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using Valbera.Integration;

namespace Valbera.Core
{
    public class IgnoreShowLoading : IShowLoading
    {
        public IDisposable ShowLoading(string label = null, IProgress<int> progress = null,
                                       CancellationTokenSource cancellationTokenSource = null)
        {
            return Disposable.Empty;
        }
    }
}
