using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valbera.Core.Utils
{
    /// <summary>
    /// Lets many callers ask for a value at once and be given the same in-flight task.
    ///
    /// A caller that stops waiting stops its own wait with <see cref="Task.WaitAsync(CancellationToken)"/>.
    /// A cancelled or failed load is removed from the map only while it is still the one there, and a
    /// caller that is still wanted tries once more when the shared load was cancelled.
    /// </summary>
    public class SharedTaskCache<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, Task<TValue>> _tasks = new();

        public async Task<TValue> GetAsync(TKey key, Func<CancellationToken, Task<TValue>> load, CancellationToken ct)
        {
            for (var attempt = 0; ; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                // Only the first caller's token reaches the shared load, so that caller cancelling
                // cancels the load for everyone.
                var task = _tasks.GetOrAdd(key, _ => load(ct));

                try
                {
                    // WaitAsync ends only this caller's wait; the shared load keeps running.
                    return await task.WaitAsync(ct);
                }
                catch (Exception) when (task.IsCanceled || task.IsFaulted)
                {
                    // Removal of the pair succeeds only while this task is still the one stored,
                    // so a newer load started by another caller is left alone.
                    _tasks.TryRemove(new KeyValuePair<TKey, Task<TValue>>(key, task));

                    // Only the shared load was cancelled and this caller is still wanted.
                    if (!(task.IsCanceled && !ct.IsCancellationRequested && attempt == 0))
                    {
                        throw;
                    }
                }
            }
        }
    }
}
