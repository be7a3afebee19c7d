using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Valbera.Integration.Utils;

namespace Valbera;

/// <summary>
/// The string helpers the app calls as extensions (in the app's root namespace, so every file sees them).
/// </summary>
public static class StringExtensions
{
    /// <inheritdoc cref="StringUtils.Capitalize"/>
    public static string Capitalize(this string value) => StringUtils.Capitalize(value);

    /// <summary>"pdf to jpg" becomes "Pdf To Jpg"; null stays null.</summary>
    public static string ToTitleCase(this string? value) =>
        value == null ? null! : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value);

    public static bool EqualsIgnoreCase(this string? value, string? other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>Drops <paramref name="prefix"/> from the start of the value when it is there: "*.png" less "*." is "png".</summary>
    public static string EatLeft(this string value, string prefix) =>
        value.StartsWith(prefix, StringComparison.Ordinal) ? value.Substring(prefix.Length) : value;

    /// <summary>
    /// Splits a command line into its arguments: spaces separate them, except inside double
    /// quotes, which are dropped; <c>\"</c> stands for a quote.
    /// </summary>
    public static IEnumerable<string> SplitArgs(this string commandLine)
    {
        var current = new StringBuilder();
        var inQuotes = false;
        var hasArg = false;
        for (var i = 0; i < commandLine.Length; i++)
        {
            var c = commandLine[i];
            if (c == '\\' && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
            {
                current.Append('"');
                hasArg = true;
                i++;
            }
            else if (c == '"')
            {
                inQuotes = !inQuotes;
                hasArg = true;
            }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (hasArg) yield return current.ToString();
                current.Clear();
                hasArg = false;
            }
            else
            {
                current.Append(c);
                hasArg = true;
            }
        }

        if (hasArg) yield return current.ToString();
    }

    /// <summary>Quotes an argument that holds spaces or quotes, so <see cref="SplitArgs"/> gives it back whole.</summary>
    public static string EscapeArgs(this string arg) =>
        arg.Length > 0 && !arg.Any(c => char.IsWhiteSpace(c) || c == '"')
            ? arg
            : "\"" + arg.Replace("\"", "\\\"") + "\"";
}
