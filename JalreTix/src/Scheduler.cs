/*
 * Runs each enqueued AgentMessage through Executor. The queue's Enqueued event fires synchronously
 * on the thread that called EnqueueMessage. The handler dequeues one message, waits for the run,
 * and passes the boolean result to the message's Completed callback. Then it raises Processed.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace JalreTix
{
    public class Scheduler
    {
        private readonly SimpleObservableConcurrentQueue<AgentMessage> _queue;


        public event EventHandler<ProcessedEventArgs> Processed;

        public class ProcessedEventArgs : EventArgs
        {
            public ProcessedEventArgs(AgentMessage msg)
            {
                Message = msg;
            }


            public AgentMessage Message { get; }
        }

        public Scheduler(IToasterManager toasterManager)
        {
            _queue = new SimpleObservableConcurrentQueue<AgentMessage>();

            _queue.Enqueued += (obj, args) =>
            {
                if (_queue.TryDequeue(out var message))
                {
                    var task = Task.Run(async () => await new Executor().ExecuteAsync(message, toasterManager));
                    // Wait blocks the enqueuing thread, so EnqueueMessage returns only after the
                    // run, Completed and Processed have all finished.
                    task.Wait();

                    message.Completed?.Invoke(task.Result);

                    Processed?.Invoke(this, new ProcessedEventArgs(message));
                }
            };
        }

        public void EnqueueMessage(AgentMessage message)
        {
            _queue.Enqueue(message);            
        }
    }
}
