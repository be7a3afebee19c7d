/*
 * Lists the internal URI scheme kinds, with Unknown as the last value.
 */
namespace Valbera;

public enum InternalUriScheme {
    Http,
    Command,
    Rating,
    Update,
    Purchase,
    Register,
    RegisterEmail,
    Agents,
    Unknown
}
