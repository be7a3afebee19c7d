using System.Diagnostics;

namespace Valbera.Core;

public static class ProcessExecutor
{
	/// <summary>
	/// Runs a helper program with hidden window and captured output; cancellation kills the process
	/// and sets Aborted instead of throwing from here.
	/// </summary>
	public static async Task<ProcessExecutionResult> Execute(string binaryPath, string arguments, CancellationToken ct = default)
	{
		var startInfo = new ProcessStartInfo
		{
			FileName = binaryPath,
			Arguments = arguments,
			UseShellExecute = false,
			RedirectStandardError = true,
			RedirectStandardOutput = true,
			WindowStyle = ProcessWindowStyle.Hidden,
			CreateNoWindow = true,
		};

		bool aborted = false;
		var error = new System.Text.StringBuilder();
		var stdOutput = new System.Text.StringBuilder();

		using (var process = Process.Start(startInfo)!)
		{
			// The registration is not disposed, so the callback can still fire after this method
			// returns.
			ct.Register(() =>
			{
				aborted = true;

				try
				{
					process.Kill();
				}
				catch (InvalidOperationException)
				{
					// already finished.
				}
			});

			// Needed so the Exited event fires, which WaitForExitAsync relies on.
			process.EnableRaisingEvents = true;

			process.ErrorDataReceived += (_, eventArgs) =>
			{
				if (eventArgs.Data != null)
				{
					error.AppendLine(eventArgs.Data);
				}
			};

			process.OutputDataReceived += (_, eventArgs) =>
			{
				if (eventArgs.Data != null)
				{
					stdOutput.AppendLine(eventArgs.Data);
				}
			};

			process.BeginErrorReadLine();
			process.BeginOutputReadLine();

			// The token may already have fired during Register, killing the process; in that case
			// the event wait is skipped and only the wait below is used.
			if (!aborted)
			{
				await WaitForExitAsync(process, ct);
			}

			// Waits for the exit and for the redirected output streams to be fully read.
			process.WaitForExit();

			return new ProcessExecutionResult()
			{
				Aborted = aborted,
				Error = error.ToString(),
				ExitCode = process.ExitCode,
				Output = stdOutput.ToString()
			};
		}
	}

	/// <summary>
	/// Completes when the process exits or when cancellation is requested; it does not throw on
	/// cancellation, so Execute can return Aborted.
	/// </summary>
	private static Task WaitForExitAsync (this Process process, CancellationToken cancellationToken = default)
	{
		if (process.HasExited)
			return Task.CompletedTask;

		var tcs = new TaskCompletionSource<object?>();

		// Exited is only raised when this is set; the second HasExited check covers an exit before
		// the handler was attached.
		process.EnableRaisingEvents = true;
		process.Exited += (sender, args) => tcs.TrySetResult(null);

		if (cancellationToken != default(CancellationToken))
		{
			cancellationToken.Register(() =>
			{
				if (!tcs.Task.IsCompleted)
					tcs.TrySetResult(null);
			});
		}

		return process.HasExited ? Task.CompletedTask : tcs.Task;
	}
}

public class ProcessExecutionResult
{
	public bool Aborted { get; set; }
	public string Error { get; set; }
	public int ExitCode { get; set; }
	public string Output { get; set; }
}
