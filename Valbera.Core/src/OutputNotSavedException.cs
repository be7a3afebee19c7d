using Valbera.Core.Exceptions;
using Valbera.Core.Utils;
using System.Security.Cryptography;

namespace Valbera.Core;

/// <summary>
/// A marker for "if you catch this, you know the OUTPUT is the problem, not the input file": the
/// file that could not be saved is the one being written.
///
/// It is an <see cref="IOException"/>, so anything that already knows how to handle a file error
/// treats it as a fact about a file.
/// </summary>
public class OutputNotSavedException : IOException
{
    /// <summary>
    /// The inner exception is kept so SaveErrors can still classify the underlying cause through
    /// it.
    /// </summary>
    public OutputNotSavedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
