/*
 * Validation failure belonging to the not-our-fault skill-run exception family.
 */
namespace Valbera.Integration.Exceptions;

public class ValidationException : AbstractSkillRunNotOurFaultException
{
    public ValidationException(string message) : base(message) { }

    public ValidationException(string message, Exception innerException) : base(message, innerException) { }
}
