/*
 * Wraps a string-to-object dictionary built from key/value tuples, and converts implicitly to that
 * dictionary.
 */
namespace Valbera.Integration;

public class Parameters
{
    protected readonly Dictionary<string, object> Internal;

    public Parameters(params (string Key, object Value)[] keys)
    {
        Internal = ConvertToDictionary(keys);
    }

    private Dictionary<string, object> ConvertToDictionary((string Key, object Value)[] keys)
    {
        // A duplicate key throws ArgumentException, and a nested Parameters value is stored as its
        // inner dictionary.
        return keys.ToDictionary(e => e.Key, e =>
        {
            if (e.Value is Parameters pg)
            {
                return pg.Internal;
            }

            return e.Value;
        });
    }

    /// <summary>
    /// Returns the inner dictionary itself, so any change made through it also changes this
    /// instance.
    /// </summary>
    public static implicit operator Dictionary<string, object>(Parameters x) => x.Internal;
}
