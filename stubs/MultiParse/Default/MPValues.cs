// Stand-in for the MultiParse expression library (not served by any registry here): how values
// of mixed kinds are read as numbers, booleans and text, compared and tested for equality.
using System.Globalization;

namespace MultiParse.Default;

internal static class MPValues
{
    public static string ReadName(string text, int position)
    {
        if (position >= text.Length || !(char.IsLetter(text[position]) || text[position] == '_'))
        {
            return "";
        }
        var i = position + 1;
        while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '.')) i++;
        return text[position..i];
    }

    public static bool IsNumberType(object value)
        => value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

    public static bool TryNumber(object value, out decimal number)
    {
        number = 0;
        try
        {
            if (IsNumberType(value))
            {
                number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return true;
            }
        }
        catch (OverflowException)
        {
            return false;
        }
        return value is string s && decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    public static decimal ToNumber(object value)
        => TryNumber(value, out var number) ? number : throw new MultiParseException($"'{value ?? "null"}' is not a number.");

    /// <summary>
    /// Booleans as they are; null false; numbers true when not 0; "true"/"false" text as read,
    /// other text true when not empty; any other value true.
    /// </summary>
    public static bool ToBool(object value) => value switch
    {
        null => false,
        bool b => b,
        string s => bool.TryParse(s.Trim(), out var b) ? b : s.Length > 0,
        _ when TryNumber(value, out var n) => n != 0,
        _ => true,
    };

    public static string ToText(object value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// Numbers compare as numbers (text that reads as a number too, when the other side is a
    /// number); a boolean against a boolean or "true"/"false" as booleans; null equals only null;
    /// anything else compares as text, case-sensitive.
    /// </summary>
    public static bool AreEqual(object left, object right)
    {
        if (left == null || right == null)
        {
            return left == null && right == null;
        }
        if ((IsNumberType(left) || IsNumberType(right)) && TryNumber(left, out var l) && TryNumber(right, out var r))
        {
            return l == r;
        }
        if ((left is bool || right is bool) && bool.TryParse(ToText(left), out var lb) && bool.TryParse(ToText(right), out var rb))
        {
            return lb == rb;
        }
        return string.Equals(ToText(left), ToText(right), StringComparison.Ordinal);
    }

    /// <summary>
    /// Orders two values: as numbers when both read as numbers, as dates when both are dates,
    /// else as text (ordinal).
    /// </summary>
    public static int Compare(object left, object right)
    {
        if (TryNumber(left, out var l) && TryNumber(right, out var r))
        {
            return l.CompareTo(r);
        }
        if (left is DateTime ld && right is DateTime rd)
        {
            return ld.CompareTo(rd);
        }
        if (left is string ls && right is string rs)
        {
            return string.CompareOrdinal(ls, rs);
        }
        throw new MultiParseException($"Cannot compare '{left ?? "null"}' with '{right ?? "null"}'.");
    }
}
