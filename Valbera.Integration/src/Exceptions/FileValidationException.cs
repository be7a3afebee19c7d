/*
 * Validation failure that also carries the specific file inputs found invalid.
 */
namespace Valbera.Integration.Exceptions;

public class FileValidationException : ValidationException
{
    public FileInput[] InvalidInputs { get; }

    public FileValidationException(string message, FileInput[] invalidInputs) : base(message)
    {
        InvalidInputs = invalidInputs;
    }
}
