using System;

namespace Valbera.Core.Utils {
	/// <summary>
	/// A typed account of why a file could not be opened — which
	/// <see cref="FileAccessErrorKind" /> contention kind it is *about*, plus the raw exception that
	/// caused it.
	/// </summary>
	public sealed record FileAccessFailure(FileAccessErrorKind Kind, System.Exception Cause);
}
