/*
 * Holds an empty nested message type that carries no data.
 */
namespace Valbera.ViewModels;

public class UxMessages
{
    public class UpdateCreditsMessage
    {
        
    }
}
