using System.Text.Json;

namespace Valbera.CLI;

/// Turns the --parameters-json value, the -p / --parameter repeatable options and --Name value tokens
/// into a name/value dictionary.
public static class ParameterParser
{
    /// Each pair is a name:value string (the -p / --parameter form). Splits at the FIRST colon, so the value
    /// may itself contain colons (a URL). Pairs without a name are skipped.
    public static Dictionary<string, object?> FromPairs(IEnumerable<string> pairs)
    {
        // The dictionary uses the default ordinal comparer, so names that differ only in case are
        // separate keys here.
        var result = new Dictionary<string, object?>();
        // A null sequence is treated as empty rather than throwing.
        foreach (var pair in pairs ?? Array.Empty<string>())
        {
            var index = pair.IndexOf(':', StringComparison.Ordinal);
            // -1 (no colon) and 0 (leading colon, empty name) are both skipped silently.
            if (index < 1)
                continue;  // no colon, or empty name
            // A name repeated among the pairs keeps its last value.
            result[pair[..index]] = pair[(index + 1)..];
        }
        return result;
    }

    /// --parameters-json: a JSON object, name: value. Strings, numbers and booleans only; null is dropped,
    /// nested values are an error. A JSON number keeps its exact text ("80" stays "80"), a boolean becomes
    /// true/false.
    public static Dictionary<string, object?> FromJson(string? json)
    {
        var result = new Dictionary<string, object?>();
        // Null, empty or whitespace input gives an empty set, not an error.
        if (string.IsNullOrWhiteSpace(json))
            return result;
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException e)
        {
            throw new CliErrorException(new CliError
            {
                Code = CliErrorCode.ParameterInvalid,
                Message = "--parameters-json is not valid JSON: " + e.Message,
                Hint = "Pass one JSON object, e.g. --parameters-json '{\"Quality\":80}'."
            });
        }
        // Values are read out as strings inside this block, so nothing in the result depends on
        // the document after it is disposed.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new CliErrorException(new CliError
                {
                    Code = CliErrorCode.ParameterInvalid,
                    Message = "--parameters-json must be a JSON object of name: value.",
                    Hint = "Pass one JSON object, e.g. --parameters-json '{\"Quality\":80}'."
                });
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                switch (property.Value.ValueKind)
                {
                    case JsonValueKind.String:
                        result[property.Name] = property.Value.GetString();
                        break;
                    case JsonValueKind.Number:
                        // The raw text is kept as written, so "80.0" and "1e3" are not normalised.
                        result[property.Name] = property.Value.GetRawText();
                        break;
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        // Stored as lowercase text, matching the "true" that a bare --flag
                        // produces.
                        result[property.Name] = property.Value.GetBoolean() ? "true" : "false";
                        break;
                    // A null value leaves the name absent, so it cannot clash in Merge.
                    case JsonValueKind.Null:
                        break;
                    default:
                        throw new CliErrorException(new CliError
                        {
                            Code = CliErrorCode.ParameterInvalid,
                            Message = $"Parameter '{property.Name}' in --parameters-json must be a string, number or boolean."
                        });
                }
            }
        }
        return result;
    }

    /// Adds extra parameters into an existing dictionary; a name given twice (two sources or twice in one)
    /// is an error, never a silent overwrite. The comparison ignores case: "Quality" and "quality" count
    /// as the same name here.
    public static void Merge(Dictionary<string, object?> into, Dictionary<string, object?> from, string fromForm = "--parameters-json")
    {
        foreach (var (name, value) in from)
        {
            // This is a linear scan because the dictionaries compare keys ordinally; it makes
            // "Quality" and "quality" a clash.
            if (into.Keys.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
                throw new CliErrorException(new CliError
                {
                    Code = CliErrorCode.ParameterInvalid,
                    Message = fromForm == "--parameters-json"
                        ? $"Parameter '{name}' is given both with -p and in --parameters-json."
                        : $"Parameter '{name}' is given twice (as --{name} and with -p or --parameters-json).",
                    Hint = "Give each parameter once."
                });
            into[name] = value;
        }
    }

    /// Skill-style parameters: `--Name value` or `--Name=value`. A bare `--flag` is true and does not
    /// swallow the next token. A lone `--` is skipped. A repeated name (ignoring case) is an error, like
    /// the -p form; any other token is a usage error.
    public static Dictionary<string, object?> FromTokens(IReadOnlyList<string> tokens)
    {
        var result = new Dictionary<string, object?>();
        // A null list runs zero iterations, giving an empty result.
        for (var i = 0; i < (tokens?.Count ?? 0); i++)
        {
            var token = tokens![i];
            if (token == "--")
                continue;
            // Length < 3 also rejects "-x" and other short tokens; the message echoes this token
            // and all that follow it, quoting those with spaces.
            if (!token.StartsWith("--", StringComparison.Ordinal) || token.Length < 3)
                throw new CliErrorException(CliError.Usage(
                    $"Unrecognized command or argument '{string.Join(" ", tokens.Skip(i).Select(t => t.Contains(' ') ? $"\"{t}\"" : t))}'. Skill parameters are --Name value (or -p Name:value).",
                    null));
            string name;
            string text;
            var equals = token.IndexOf('=');
            // equals > 2 requires at least one name character, so "--=x" falls through and fails
            // the name check.
            if (equals > 2)
            {
                name = token[2..equals];
                text = token[(equals + 1)..];
            }
            else
            {
                name = token[2..];
                // Only a following token starting with "--" stops the value, so "--A --B" makes
                // both true, while "--N -5" takes "-5" as the value.
                if (i + 1 < tokens.Count && !tokens[i + 1].StartsWith("--", StringComparison.Ordinal))
                    text = tokens[++i];
                else
                    text = "true";  // a bare flag: reads as true in a boolean parameter
            }
            // This is checked after a value may already have been consumed, but the error still
            // reports the option token.
            if (!IsParameterName(name))
                throw new CliErrorException(CliError.Usage($"Unrecognized option '{token}'.", null));
            if (result.Keys.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
                throw new CliErrorException(new CliError
                {
                    Code = CliErrorCode.ParameterInvalid,
                    Message = $"Parameter '{name}' is given twice.",
                    Hint = "Give each parameter once."
                });
            result[name] = text;
        }
        return result;
    }

    private static bool IsParameterName(string name)
    {
        // A letter or underscore first, then letters, digits, '-', '.' and '_'.
        return name.Length > 0
            && (char.IsLetter(name[0]) || name[0] == '_')
            && name.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');
    }
}
