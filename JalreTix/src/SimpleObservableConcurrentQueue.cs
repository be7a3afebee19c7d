/*
 * A ConcurrentQueue wrapper that raises Enqueued on the adding thread after each item is added.
 * Handlers drain it with TryDequeue, which yields default and false when the queue is empty.
 */
using System;
using System.Collections.Concurrent;

namespace JalreTix
{
    internal class SimpleObservableConcurrentQueue<T> 
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();


        public event EventHandler Enqueued;

        protected virtual void OnEnqueued()
        {
            Enqueued?.Invoke(this, EventArgs.Empty);
        }

        public virtual void Enqueue(T item)
        {
            _queue.Enqueue(item);
            OnEnqueued();
        }

        public virtual bool TryDequeue(out T item)
        {
            if (_queue.TryDequeue(out item))
                return true;

            item = default;
            return false;
        }
    }
}
