/*
 * Raised when consumption units can't be computed, optionally naming the file. The message falls
 * back to a fixed text, and Details falls back to the inner exception's message.
 */
namespace Valbera.Integration.Exceptions;

public class ConsumptionUnitException : Exception
{
    readonly string _details;

    public ConsumptionUnitException(Exception innerException, FileInfo? file = null, string? message = null, string? details = null) : base(message ?? "Unable to calculate consumption units.", innerException)
    {
        File = file;
        _details = details;
    }

    public FileInfo? File { get; }
    public string? Details => _details ?? InnerException?.Message;
}
