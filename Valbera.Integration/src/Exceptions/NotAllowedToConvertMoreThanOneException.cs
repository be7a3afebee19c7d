/*
 * Exception carrying only a verb string, with the default message.
 */
namespace Valbera.Integration.Exceptions;

public class NotAllowedToConvertMoreThanOneException : Exception
{
    public string Verb { get; }

    public NotAllowedToConvertMoreThanOneException(string verb)
    {
        Verb = verb;
    }
}
