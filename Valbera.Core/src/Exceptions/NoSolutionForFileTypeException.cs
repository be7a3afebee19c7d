using Valbera.Integration.Exceptions;

namespace Valbera.Core.Exceptions;

/// <summary>
/// Raised when no enabled skill in the user's search order handles the files being
/// submitted.
/// </summary>
public class NoSolutionForFileTypeException : ValidationException
{
    /// <summary>The file type id the user's inputs resolved to; null for unknown/missed inputs.</summary>
    public string FileTypeId { get; }

    /// <summary>The skill search order that was tried.</summary>
    public string[] SearchOrder { get; }

    /// <summary>
    /// A null or empty file type id yields the unknown-type message rather than quoting an empty
    /// id.
    /// </summary>
    public NoSolutionForFileTypeException(string fileTypeId, string[] searchOrder)
        : base(string.IsNullOrEmpty(fileTypeId)
            ? "No skill can handle a file of unknown type."
            : $"No skill can handle '{fileTypeId}' files.")
    {
        FileTypeId = fileTypeId;
        SearchOrder = searchOrder;

        // ErrorText mirrors the message so the validation error carries the same text the
        // exception reports.
        ErrorText = Message;
    }
}
