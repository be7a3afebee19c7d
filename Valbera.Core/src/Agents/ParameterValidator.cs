using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Valbera.Core.Agents;

/// <summary>
/// One reason a set of skill parameters is wrong: a value that does not exist,
/// one that does not fit the parameter it names, or one that was given twice.
///
/// `Message` is the whole problem as a sentence; `Name` and `Problem` are its
/// parts. One type serves both, so the message can never drift from the parts.
/// </summary>
public sealed record ParameterProblem(string Name, string Problem, string? Allowed)
{
	/// <summary>The whole problem, one sentence.</summary>
	public string Message => Allowed == null
		? $"Parameter '{Name}' {Problem}."
		: $"Parameter '{Name}' {Problem}. Allowed: {Allowed}.";
}

/// <summary>
/// Checks a set of parameter values against a skill's parameter schema, and
/// puts each of them in its canonical form.
///
/// A parameter that is not in the schema is only a problem where the caller
/// asks for it in `strictNames`; otherwise it may be collected in `unknownNames`.
/// </summary>
public static class ParameterValidator
{
	/// <summary>
	/// Checks `values` against `schema`: reports every value that is not of the
	/// type its parameter declares, that is given twice under two spellings of
	/// the same name, and every one listed in `strictNames` that names a
	/// parameter the skill does not have. Returns the problems - empty when the
	/// values are fit to be run.
	/// </summary>
	public static IReadOnlyList<ParameterProblem> Validate(IReadOnlyList<ParameterSchema> schema, IDictionary<string, object> values, ICollection<string>? strictNames = null, ICollection<string>? unknownNames = null)
	{
		List<ParameterProblem> problems = [];
		if (values == null || values.Count == 0)
			return problems;

		schema ??= Array.Empty<ParameterSchema>();

		// The keys are copied first because the loop removes and renames entries in `values` as it
		// goes.
		foreach (string given in values.Keys.ToList())
		{
			// Exact name first, and only then a name that differs only in case.
			ParameterSchema? parameter = schema.FirstOrDefault(p => string.Equals(p.Name, given, StringComparison.Ordinal))
				?? schema.FirstOrDefault(p => string.Equals(p.Name, given, StringComparison.OrdinalIgnoreCase));
			if (parameter == null)
			{
				// A parameter the schema does not know: an error for a name the caller
				// asks to be strict about, otherwise handed back in `unknownNames`.
				if (strictNames != null && strictNames.Any(n => string.Equals(n, given, StringComparison.OrdinalIgnoreCase)))
					problems.Add(new ParameterProblem(given, "is not a parameter of this skill",
						schema.Count == 0 ? "none (this skill takes no parameters)" : string.Join(", ", schema.Select(p => p.Name))));
				else if (unknownNames != null)
					unknownNames.Add(given);
				continue;
			}

			object? value = values[given];

			// Rewrite the name to the schema's spelling (`grey` becomes `Grey`).
			if (parameter.Name != given)
			{
				// The given spelling is removed before the clash check, so a duplicate drops this
				// copy and keeps the one already under the schema's spelling.
				values.Remove(given);
				if (values.ContainsKey(parameter.Name))
				{
					problems.Add(new ParameterProblem(parameter.Name,
						$"is given twice (as '{given}' and '{parameter.Name}')", null));
					// The duplicate is reported and not checked, so only the value under the
					// schema's spelling is validated.
					continue;
				}
				values[parameter.Name] = value;
			}

			(ParameterProblem? problem, string? newValue) = Check(parameter, value);
			if (problem != null)
				problems.Add(problem);
			else if (newValue != null)
				values[parameter.Name] = newValue;
		}
		return problems;
	}

	/// <summary>
	/// Checks one value against one parameter and says what it was put right to:
	/// a boolean or number in its invariant spelling, or a value (`portrait`)
	/// spelled differently to how the schema lists it (`Portrait`).
	/// </summary>
	public static (ParameterProblem? Problem, string? Value) Check(ParameterSchema parameter, object? value)
	{
		// Formatting with the invariant culture keeps a double such as 10.5 as "10.5" on every
		// machine, so it parses back below.
		string? text = value switch
		{
			null => null,
			bool b => b ? "true" : "false",
			IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
			_ => value.ToString()
		};
		// A null value is always a problem, whatever the parameter's type or whether it is
		// required.
		if (text == null)
			return (new ParameterProblem(parameter.Name, "has no value", Allowed(parameter)), null);

		switch (parameter.Type)
		{
			case "boolean":
				if (!bool.TryParse(text.Trim(), out bool b))
					return (new ParameterProblem(parameter.Name, $"is '{text}': it must be true or false", "true, false"), null);
				return (null, b ? "true" : "false");

			case "integer":
			case "number":
				// Numbers are read in the invariant notation only, so "10,5" is not
				// taken for a different number on a different machine.
				if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || double.IsNaN(number) || double.IsInfinity(number))
					return (new ParameterProblem(parameter.Name, $"is '{text}': it must be a {(parameter.Type == "integer" ? "whole number" : "number")} (use . for decimals)", Allowed(parameter)), null);

				// The tolerance accepts values like 3.0000000001 as whole numbers; 3.5 fails
				// because 3.5 % 1 is 0.5.
				if (parameter.Type == "integer" && Math.Abs(number % 1) > 1e-9)
					return (new ParameterProblem(parameter.Name, $"is '{text}': it must be a whole number", Allowed(parameter)), null);
				if (parameter.Minimum is double min && number < min)
					return (new ParameterProblem(parameter.Name, $"is {text}: it must be at least {Format(min)}", Allowed(parameter)), null);
				if (parameter.Maximum is double max && number > max)
					return (new ParameterProblem(parameter.Name, $"is {text}: it must be at most {Format(max)}", Allowed(parameter)), null);
				// Numbers are handed back trimmed but otherwise as given, so "1e3" stays "1e3" and
				// is not rewritten to "1000".
				return (null, text.Trim());

			default:
				// A closed list of values is checked against the list; otherwise the
				// parameter's `kind` decides which form the text must have.
				ParameterChoice[]? choice = parameter.Enum;
				if (choice != null && choice.Length > 0)
				{
					// A match returns the schema's spelling, so "portrait" is stored as
					// "Portrait".
					if (choice.FirstOrDefault(c => string.Equals(c.Value, text.Trim(), StringComparison.OrdinalIgnoreCase)) is ParameterChoice one)
						return (null, one.Value);
					return (new ParameterProblem(parameter.Name, $"is '{text}', which is not one of its values", Allowed(parameter)), null);
				}

				string? shapeProblem = null;
				switch (parameter.Kind)
				{
					case "Color":
						// A leading '#' must be 3, 4, 6 or 8 hex digits; anything else must be
						// letters only, so names are accepted without checking them against a
						// list.
						if (text.Trim() is string colour && (colour.StartsWith('#') ? !HexColour.IsMatch(colour) : !NamedColour.IsMatch(colour)))
							return (new ParameterProblem(parameter.Name, "is '" + text + "', which is not a colour", "#RRGGBB or #AARRGGBB, e.g. #ffffff"), null);
						break;

					case "Alignment":
						// `Center, Bottom, 8, 8`: horizontal, vertical, then margins in pixels.
						string[] part = text.Split(',');
						// Empty parts are skipped, so "Center" alone or ", Bottom" passes; only a
						// part that is present and wrong is reported.
						if (part.Length > 0 && part[0].Trim().Length > 0 && !Horizontal.Contains(part[0].Trim(), StringComparer.OrdinalIgnoreCase))
							shapeProblem = "starts with '" + part[0] + "', which is not Left, Center or Right";
						else if (part.Length > 1 && part[1].Trim().Length > 0 && !Vertical.Contains(part[1].Trim(), StringComparer.OrdinalIgnoreCase))
							shapeProblem = "has '" + part[1] + "' as its vertical part, which is not Top, Center or Bottom";
						else if (part.Skip(2).FirstOrDefault(p => p.Trim().Length > 0 && !int.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) is string margin)
							shapeProblem = "has the margin '" + margin + "', which is not a whole number of pixels";
						else if (part.Length > 6)
							shapeProblem = $"has {part.Length} parts";
						// Horizontal, vertical and up to four margins give at most six parts.
						break;

					case "Font":
						// Only the second comma-separated part, the size, is checked; the font
						// name is free text.
						if (text.Split(',') is string[] font && font.Length > 1 && font[1].Trim().Length > 0 && !double.TryParse(font[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
							shapeProblem = "has the size '" + font[1] + "', which is not a number";
						break;

					default:
						// Emptiness is rejected only for required parameters of no recognised
						// kind; a required colour, alignment or font is judged by its shape alone.
						if (parameter.Required && text.Trim().Length == 0)
							shapeProblem = "is empty, but the skill needs a value";
						break;
				}
				// Shape checks never rewrite the text, so a valid value yields no new value.
				return shapeProblem == null ? (null, null) : (new ParameterProblem(parameter.Name, shapeProblem, parameter.Description), null);
		}
	}

	/// <summary>
	/// The values a skill is run with: what it is given, with every parameter it
	/// was not given filled in from the schema's default.
	/// </summary>
	public static Dictionary<string, object?> Resolve(IReadOnlyList<ParameterSchema> schema, IDictionary<string, object> values)
	{
		Dictionary<string, object?> resolved = [];
		foreach (ParameterSchema parameter in schema ?? Array.Empty<ParameterSchema>())
		{
			// Only scalar defaults are filled in; an object or array default is left out.
			if (parameter.Default is JsonValue fallback)
				resolved[parameter.Name] = Plain(fallback);
		}
		// Given values are applied after the defaults, so they always win, including a given null.
		foreach ((string name, object? value) in values ?? new Dictionary<string, object>())
			resolved[name] = value;
		return resolved;
	}

	private static readonly string[] Horizontal = ["Left", "Center", "Right"];
	private static readonly string[] Vertical = ["Top", "Center", "Bottom"];
	private static readonly Regex HexColour = new("^#([0-9a-fA-F]{3}|[0-9a-fA-F]{4}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$");
	private static readonly Regex NamedColour = new("^[A-Za-z]+$");

	/// <summary>
	/// Puts dotted keys that the schema names (`resize.width`, `resize.height`)
	/// together into one nested value (`resize`). A value already given in the
	/// nested form is added to.
	/// </summary>
	public static void NestStructs(IReadOnlyList<ParameterSchema> schema, IDictionary<string, object> values)
	{
		if (schema == null || values == null)
			return;

		foreach (string name in values.Keys.ToList())
		{
			int dot = name.IndexOf('.');
			// Only dotted names the schema itself lists are nested; a name starting with '.' is
			// skipped because dot must be at least 1.
			if (dot < 1 || !schema.Any(p => string.Equals(p.Name, name, StringComparison.Ordinal)))
				continue;

			string parent = name[..dot];
			string child = name[(dot + 1)..];
			// An existing parent that is neither a dictionary nor a `ParameterModel` is replaced
			// by a new empty dictionary, and its old value is lost.
			if (!values.TryGetValue(parent, out object? existing) || existing is not Dictionary<string, object?> nested)
			{
				// Reusing the model's dictionary lets the dotted values join fields already given
				// in nested form.
				nested = existing is Integration.ParameterModel model ? (Dictionary<string, object?>)model.Dictionary : [];
				values[parent] = nested;
			}
			// A later dotted key for the same child overwrites an earlier one.
			nested[child] = values[name];
			values.Remove(name);
		}
	}

	public static string? Allowed(ParameterSchema parameter)
	{
		// A closed list of values is listed; booleans and numbers say their range;
		// anything else is described by the parameter's own description.
		if (parameter.Enum is { Length: > 0 } values)
			return string.Join(", ", values.Select(c => c.Value));

		switch (parameter.Type)
		{
			case "boolean":
				return "true, false";
			case "integer":
			case "number":
				// For example a minimum of 1 and a maximum of 10 give "a whole number from 1 to
				// 10".
				return $"{(parameter.Type == "integer" ? "a whole number" : "a number")}" +
					(parameter.Minimum is double min && parameter.Maximum is double max ? $" from {Format(min)} to {Format(max)}" :
					 parameter.Minimum is double atLeast ? $", at least {Format(atLeast)}" :
					 parameter.Maximum is double atMost ? $", at most {Format(atMost)}" : "");
			default:
				return parameter.Description;
		}
	}

	/// <summary>
	/// Up to twelve decimals with no trailing zeros: 2.5 prints as "2.5" and 3 as "3".
	/// </summary>
	private static string Format(double d) => d.ToString("0.############", CultureInfo.InvariantCulture);

	private static object? Plain(JsonValue value)
	{
		// Order matters: a JSON whole number is kept as a long and not widened to double; anything
		// non-numeric falls back to its text.
		if (value.TryGetValue(out bool b)) return b;
		if (value.TryGetValue(out long l)) return l;
		if (value.TryGetValue(out double d)) return d;
		return value.ToString();
	}
}
