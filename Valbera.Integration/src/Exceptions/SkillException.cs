/*
 * Skill failure with FilePath and Details set after construction; a null message becomes the
 * default text.
 */
namespace Valbera.Integration.Exceptions;

public class SkillException : Exception
{
    const string DefaultMessage = "Unknown skill error. See details for more information.";

    public SkillException() { }

    public SkillException(string message)
        : base(message ?? DefaultMessage)
    { }

    public SkillException(string message, Exception innerException)
        : base(message ?? DefaultMessage, innerException)
    { }

    public string? FilePath { get; set; }
    public string? Details { get; set; }

    /// <summary>
    /// Shows only the prefix and Details, not the message or stack trace, so a null Details gives
    /// just the prefix.
    /// </summary>
    public override string ToString()
    {
        return "SkillException: " + Details;
    }

    static string MessageFrom(string? details, string? filePath)
        => ErrorLines.Pick(details, filePath) ?? DefaultMessage;
}
