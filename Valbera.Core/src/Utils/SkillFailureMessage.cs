using System;

using Valbera.Integration.Exceptions;
using Valbera.Utils;

namespace Valbera.Core.Utils;

/// <summary>
/// The sentence to show a person for an exception a skill run threw. It inspects the exception
/// hierarchy only, so it is safe to call from a crash handler.
/// </summary>
public static class SkillFailureMessage
{
	/// <summary>
	/// The sentence to show for <paramref name="ex"/>, or null when <paramref name="ex"/> is null.
	/// An authored <see cref="AbstractSkillRunNotOurFaultException.ErrorText"/> wins on any exception in the chain;
	/// otherwise the innermost message that is not a framework placeholder is returned as is, and when
	/// every message is one a generic sentence is used instead.
	/// </summary>
	public static string For(Exception ex)
	{
		if (ex == null)
		{
			return null;
		}

		// Only InnerException is followed here, so authored text inside an AggregateException's
		// later inner exceptions is not found.
		for (Exception e = ex; e != null; e = e.InnerException)
		{
			if (e is AbstractSkillRunNotOurFaultException { ErrorText: { } authored } && !string.IsNullOrWhiteSpace(authored))
			{
				return authored.Trim();
			}
		}

		FileAccessFailure access = FileAccessErrors.Find(ex);

		// A locked file gets the file-access description even when the innermost message is
		// readable.
		if (access is { Kind: FileAccessErrorKind.Locked })
		{
			return FileAccessErrors.Describe(ex, "access the file");
		}

		Exception innermost = ExceptionUtils.GetInnerMostException(ex);

		if (!IsDefaultMessage(innermost))
		{
			return innermost.Message.Trim();
		}

		// Falls back to the outermost message that says something, working inwards.
		for (Exception e = ex; e != null; e = e.InnerException)
		{
			if (!IsDefaultMessage(e))
			{
				return e.Message.Trim();
			}
		}

		// Reached only when every message in the chain is blank or a placeholder.
		return innermost is Valbera.Integration.Exceptions.OutOfMemoryException or System.OutOfMemoryException
			? "There was not enough available memory to run this skill."
			: $"Unknown error ({innermost.GetType().Name}).";
	}

	/// <summary>Whether <paramref name="ex"/> says nothing: blank, or only .NET's own type-name placeholder.</summary>
	private static bool IsDefaultMessage(Exception ex) => string.IsNullOrWhiteSpace(ex.Message) || ex.Message == $"Exception of type '{ex.GetType().FullName}' was thrown.";
}
