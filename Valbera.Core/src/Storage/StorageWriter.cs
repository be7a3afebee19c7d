namespace Valbera.Core.Storage
{
	/// <summary>
	/// Runs storage writes one after another off the caller's thread, each on a freshly opened
	/// <see cref="StorageService"/>.
	/// </summary>
	public class StorageWriter
	{
		public static StorageWriter Default { get; } = new(() => new StorageService());

		private readonly Func<StorageService> _storageFactory;
		private readonly object _lock = new();
		private Task _last = Task.CompletedTask;

		public StorageWriter(Func<StorageService> storageFactory)
		{
			_storageFactory = storageFactory;
		}

		/// <summary>
		/// Queues the write; the task completes when it is done (or faults with its error).
		/// </summary>
		public Task Enqueue(Action<StorageService> write)
		{
			lock (_lock)
			{
				var next = _last.ContinueWith(_ =>
				{
					using var storage = _storageFactory();
					write(storage);
				}, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
				_last = next;
				return next;
			}
		}

		/// <summary>
		/// Waits for every queued write; false when they are not done within the timeout.
		/// </summary>
		public bool Flush(TimeSpan timeout)
		{
			Task last;
			lock (_lock)
			{
				last = _last;
			}

			try
			{
				return last.Wait(timeout);
			}
			catch (AggregateException)
			{
				// A failed write is finished too.
				return true;
			}
		}
	}
}
