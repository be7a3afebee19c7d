/*
 * An exception type with no message, inner exception or extra state, recognised only by its type.
 */
namespace Valbera.ViewModels.Exceptions;

public class ClientUpdateRequiredException : Exception
{
    public ClientUpdateRequiredException()
    {
    }
}
