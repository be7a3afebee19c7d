/*
 * Enumerates five view states, and an unset value defaults to Loading (zero).
 */
namespace Valbera.ViewModels.About; 

public enum AboutWindowViewState {
    Loading,
    Anonymous,
    Credits,
    Product,
    Subscription
}
