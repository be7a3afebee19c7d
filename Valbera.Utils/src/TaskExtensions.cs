using System;
using System.Threading.Tasks;

namespace Valbera.Utils
{
	public static class TaskExtensions
	{
		/// <summary>
		///     Observes exceptions from a fire-and-forget task so they stay off the unobserved-exception handler.
		/// </summary>
		public static void FireAndForget(this Task task, Action continueWith = null)
		{
			// Completed successful tasks are skipped, so continueWith runs only for pending tasks
			// that later succeed.
			if (!task.IsCompleted || task.IsFaulted)
			{
				_ = ObserveAsync(task, continueWith);
			}
		}

		internal static async Task ObserveAsync(Task task, Action continueWith = null)
		{
			try
			{
				await task.ConfigureAwait(false);
				continueWith?.Invoke();
			}
			catch
			{
			}
		}
	}
}
