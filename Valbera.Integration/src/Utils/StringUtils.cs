using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Valbera.Integration.Utils;

public static class StringUtils
{
    /// <summary>
    /// Joins a base URL and a relative path with exactly one slash between them.
    /// </summary>
    public static string CombineUri(string baseUri, string path)
    {
        return baseUri.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    public static bool IsNullOrEmpty(string? value)
    {
        return string.IsNullOrEmpty(value);
    }

    /// <summary>
    /// "OutputFileName" becomes "Output File Name".
    /// </summary>
    public static string SplitCamelCase(string value)
    {
        return Regex.Replace(value, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    }

    public static int WordCount(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? 0
            : value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>
    /// Upper-cases the first character: "pdf to jpg" becomes "Pdf to jpg".
    /// </summary>
    public static string Capitalize(string value)
    {
        return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
    }

    /// <summary>
    /// Makes a name safe for URLs and command lines: accents are dropped and every run of other
    /// characters than letters and digits becomes one dash, e.g. "Résumé to PDF!" gives
    /// "Resume-to-PDF".
    /// </summary>
    public static string FriendlyUrl(string value, bool toLowerCase = true)
    {
        var sb = new StringBuilder();
        foreach (var c in value.Normalize(NormalizationForm.FormD))
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            sb.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
        }

        var result = Regex.Replace(sb.ToString(), "-+", "-").Trim('-');
        return toLowerCase ? result.ToLowerInvariant() : result;
    }

    /// <summary>
    /// Formats count into the format and picks each "(singular|plural)" choice by it:
    /// "{0:N0} credit(|s)" gives "1 credit" and "2 credits".
    /// </summary>
    public static string PluralizeFormat(string format, int count)
    {
        var chosen = Regex.Replace(format, @"\(([^|()]*)\|([^|()]*)\)", m => count == 1 ? m.Groups[1].Value : m.Groups[2].Value);
        return string.Format(CultureInfo.CurrentCulture, chosen, count);
    }
}
