namespace Valbera.Integration.Exceptions;

/// <summary>
/// An external tool, runtime or dependency the skill needs isn't there or
/// doesn't support this input (a missing FFmpeg, a Python package an older
/// Python can't install, ...). The CLIENT or the skill author has to act -
/// the file itself is fine, so it must not be copilot-auto-resumed
/// (`CopilotAutoContinue`) just like a validation failure.
/// </summary>
public class ExternalDependencyException : AbstractSkillRunNotOurFaultException
{
    /// <summary>
    /// Derives from AbstractSkillRunNotOurFaultException, so callers treat it as a failure outside
    /// the input file.
    /// </summary>
    public ExternalDependencyException(string message) : base(message) { }
    public ExternalDependencyException(Exception innerException, string? message = null)
        : base(message, innerException) { }
}
