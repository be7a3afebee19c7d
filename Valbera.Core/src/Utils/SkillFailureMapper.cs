using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Valbera.Integration;

using Valbera.Integration.Exceptions;

using OutOfMemoryException = Valbera.Integration.Exceptions.OutOfMemoryException;

namespace Valbera.Core.Utils;

/// <summary>
/// Turns a crashed skill's raw exception into something we can act on. Where the exception or one of
/// its causes is recognisable (out of memory, a locked file, no permission, an input file that failed to
/// load) it becomes the matching typed exception that names the file; anything else is returned unchanged.
/// </summary>
internal static class SkillFailureMapper
{
	// Exceptions that name the file they are about usually quote it, e.g.
	// "Magick.MagickErrorException: Unable to open file 'C:\Users\..\results.jpg'". Where none is quoted,
	// the first input is blamed.
	private static readonly Regex QuotedPath = new("'([^']+)'", RegexOptions.Compiled);

	/// <summary>
	/// Maps <paramref name="ex"/> to the exception the run should throw and report. Exceptions that are
	/// already typed pass through unchanged, every other recognisable cause becomes the matching skill
	/// exception, and anything else is returned as is. <c>null</c> in, <c>null</c> out.
	/// <paramref name="inputPaths"/> is read at most once, and only when needed.
	/// </summary>
	public static async Task<Exception> MapAsync(Exception ex, Func<Task<IReadOnlyList<string>>> inputPaths)
	{
		if (ex == null)
		{
			return null;
		}

		// These four are already the typed result, so they go back untouched rather than being
		// rewrapped in themselves.
		if (ex is OutOfMemoryException || ex is DiscFullException || ex is NoPermissionException || ex is LockedFileException)
		{
			return ex;
		}

		// Corrupted-file and fallback exceptions fall through, because a more specific cause
		// further down the chain may still win.
		if (ex is AbstractSkillRunNotOurFaultException and not (CorruptedFileException or FallbackException))
		{
			return ex;
		}

		// Filled on first need only, so the input-path callback runs at most once per call and not
		// at all for an out-of-memory cause.
		IReadOnlyList<string> inputs = null;

		// The first recognisable cause in breadth-first order wins, so the outer exception is
		// checked before its inner ones.
		foreach (Exception e in Chain(ex))
		{
			if (IsOutOfMemory(e))
			{
				// Wraps the original exception rather than the matching cause, so the whole chain
				// stays attached.
				return new OutOfMemoryException(ex);
			}

			if (e is IOException io && io.IsFileIsUsedByOtherProcess())
			{
				return new LockedFileException(FileOf(e, inputs ??= await SafeInputs(inputPaths)));
			}

			// A locked file is tested first because a sharing violation is also an IOException and
			// must not be reported as a permission problem.
			if (e is UnauthorizedAccessException || e is IOException { } denied && denied.IsAccessDenied())
			{
				FileInfo file = FileOf(e, inputs ??= await SafeInputs(inputPaths));

				return new NoPermissionException(ex, file) { ErrorText = NoPermissionText(file) };
			}

			// A load failure naming a file that is not an input (a library, say) is left alone and
			// never reported as a corrupted file.
			if (e is FileLoadException fle && NamesAnInput(fle.FileName, inputs ??= await SafeInputs(inputPaths)))
			{
				return new CorruptedFileException(ex, new FileInfo(fle.FileName));
			}
		}

		return ex;
	}

	/// <summary>
	/// Everything reachable from <paramref name="ex"/> by walking <see cref="Exception.InnerException"/>
	/// and <see cref="AggregateException.InnerExceptions"/>, the exception itself first.
	/// </summary>
	internal static IEnumerable<Exception> Chain(Exception ex)
	{
		var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
		var queue = new Queue<Exception>();

		queue.Enqueue(ex);

		// Stops after 64 distinct exceptions, so a very wide aggregate tree cannot be walked
		// without end.
		while (queue.Count > 0 && seen.Count < 64)
		{
			Exception e = queue.Dequeue();

			// The reference-equality set skips an exception met twice, so a shared or cyclic inner
			// exception is yielded once.
			if (e == null || !seen.Add(e))
			{
				continue;
			}

			yield return e;

			// An aggregate's InnerException is only its first inner exception, so its full list is
			// queued instead.
			if (e is AggregateException aggregate)
			{
				foreach (Exception inner in aggregate.InnerExceptions)
				{
					queue.Enqueue(inner);
				}
			}
			else if (e.InnerException != null)
			{
				queue.Enqueue(e.InnerException);
			}
		}
	}

	internal static bool IsOutOfMemory(Exception e) => e switch
	{
		System.OutOfMemoryException => true,
		Integration.Exceptions.OutOfMemoryException => true,

		_ when e.GetType() == typeof(Exception) && e.Message == "Unable to allocate pixels for the bitmap." => true,

		// A pixel buffer that would not fit in an array.
		IOException { Message: "Stream was too long." } => true,

		_ => false
	};

	/// <summary>
	/// True when the blamed <paramref name="fileName"/> is one of the run's input files, which is the
	/// only kind of load failure worth reporting as a corrupted file.
	/// </summary>
	private static bool NamesAnInput(string fileName, IReadOnlyList<string> inputs)
	{
		if (string.IsNullOrEmpty(fileName) || inputs.Count == 0)
		{
			return false;
		}

		string name = Path.GetFileName(fileName);

		// Also matches on file name alone, so "C:\a\x.jpg" named in the exception matches an input
		// "D:\b\X.JPG".
		return inputs.Any(p => !string.IsNullOrEmpty(p)
			&& (string.Equals(p, fileName, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase)));
	}

	/// <summary>
	/// The file an exception is about. Where the exception names an absolute path in quotes, that is
	/// the file; where it does not, the first input file is blamed.
	/// </summary>
	internal static FileInfo FileOf(Exception e, IReadOnlyList<string> inputs = null)
	{
		try
		{
			Match path = QuotedPath.Match(e.Message ?? "");

			// A relative quoted value such as 'results.jpg' is not trusted and the first input is
			// blamed instead.
			if (path.Success && Path.IsPathRooted(path.Groups[1].Value))
			{
				return new FileInfo(path.Groups[1].Value);
			}

			string input = inputs?.FirstOrDefault(p => !string.IsNullOrEmpty(p));

			return input != null ? new FileInfo(input) : null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// The <see cref="NoPermissionException.ErrorText"/> for a permission failure on macOS, which leads
	/// with where the file is rather than showing the raw OS message; null elsewhere.
	/// </summary>
	internal static string NoPermissionText(FileInfo file, bool? isMacOs = null)
	{
		// With isMacOs null the running OS decides; passing true or false forces the branch.
		if (!isMacOs ?? !OperatingSystem.IsMacOS())
		{
			return null;
		}

		string name = file?.FullName ?? "the file";

		return $"Couldn't open {name} as permission was denied. If it is in Desktop, Documents, Downloads or on an external drive, " +
			"allow Valbera in System Settings > Privacy & Security > Files and Folders (or Full Disk Access), then try again.";
	}

	private static async Task<IReadOnlyList<string>> SafeInputs(Func<Task<IReadOnlyList<string>>> inputPaths)
	{
		try
		{
			// A null callback, a null result or a throwing callback all give an empty list, so
			// mapping never fails on the inputs.
			return inputPaths == null
				? Array.Empty<string>()
				: await inputPaths() ?? Array.Empty<string>();
		}
		catch (Exception)
		{
			return Array.Empty<string>();
		}
	}
}
