/*
 * Parses a value of enum type T from an int, a string of digits or a name that ignores case, and
 * falls back to a default when nothing matches.
 */
namespace Valbera.Integration.Utils;

public static class EnumUtils
{
    public static T Parse<T>(object input)
    {
        var type = typeof(T);

        if (!type.IsEnum)
        {
            throw new ArgumentException($"Generic Type '{nameof(T)}' must be an Enum.");
        }

        // The default here is the first entry of Enum.GetValues.
        var defaultValue = (T) Enum.GetValues(type).GetValue(0)!;

        return Parse<T>(input, defaultValue);
    }

    public static T Parse<T>(object input, T? defaultValue)
    {
        var type = typeof(T);

        if (!type.IsEnum)
        {
            throw new ArgumentException($"Generic Type '{nameof(T)}' must be an Enum.");
        }

        // An int must match a defined member; if it does not, control falls through to the
        // default.
        if (input is int inNumber)
        {
            if (Enum.IsDefined(type, inNumber))
            {
                return (T) Enum.ToObject(type, inNumber);
            }
        }
        else if (input is string strInput)
        {
            // An empty string throws instead of using the default.
            if (string.IsNullOrEmpty(strInput))
            {
                throw new ArgumentException();
            }

            // A digit string is retried through the one-argument overload, so the default passed
            // here is not used for it. A digit string beyond int range throws OverflowException.
            if (strInput.All(char.IsDigit))
            {
                return Parse<T>(int.Parse(strInput));
            }

            // Names are compared after trimming and upper-casing, and Enum.Parse with ignoreCase
            // does the conversion.
            if (Enum.GetNames(typeof(T))
                .Any(e => e.Trim().ToUpperInvariant() == strInput.Trim().ToUpperInvariant()))
            {
                return (T) Enum.Parse(typeof(T), strInput, true);
            }
        }

        if (defaultValue != null)
        {
            return defaultValue;
        }

        throw new ArgumentException($"Unable to parse enum '{input}'.");
    }
}
