/*
 * Turns the parameter declarations of a skill manifest, given as XML, into ParameterSchema
 * records, and serializes them to indented camelCase JSON. Every Map overload ends in the
 * element-sequence overload. A manifest object hands over its parameter elements. An XElement is
 * either a Parameters element or a parent that holds one. A string is parsed first, and empty or
 * malformed XML gives an empty array. MapOne then picks a kind and a JSON type from each element's
 * name and reads its attributes, recursing into struct groupings with a dotted name prefix.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Xml.Linq;
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration.Utils;

namespace Valbera.Core.Agents;

/// <summary>
/// Maps skill parameter declarations to the portable form agents call.
/// </summary>
public static class ParameterSchemaMapper
{
    /// <summary>
    /// Null properties, such as an unset Default, Maximum or Enum, are left out of the output, and
    /// the relaxed encoder leaves HTML-sensitive characters unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy  = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented          = true,
        Encoder                = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// These format strings become a parameter's Description only when the element has no
    /// HelpTooltip or HelpText, because Make prefers the element's own help.
    /// </summary>
    public const string ColorFormat =
        "A colour as #AARRGGBB (or #RRGGBB).";
    public const string FontFormat =
        "FontFamily,Size,Style,Weight,Foreground,Background: e.g. " +
        "Arial,14,Normal,Bold,#ff000000,#00000000. Style is Normal or Italic, Weight Normal or " +
        "Bold, colours #AARRGGBB; trailing parts may be left out.";
    public const string AlignmentFormat =
        "Horizontal,Vertical: Horizontal is Left, Center or Right; Vertical is Top, Center or Bottom.";
    public const string AlignmentMarginsFormat =
        "Horizontal,Vertical,MarginLeft,MarginTop,MarginRight,MarginBottom: Horizontal is Left, " +
        "Center or Right; Vertical is Top, Center or Bottom; margins in pixels.";
    public const string ResizeFormat =
        "Width,Height,Mode,Unit,KeepAspectRatio: e.g. 800,600,Fit,Pixels,true or 50,50,Fit,Percent,true. " +
        "Mode is Fit, FitToWidth, FitToHeight, Stretch or Center; Unit is Pixels, Percent, Points, " +
        "Picas, Mm, Cm or Inches.";

    public static ParameterSchema[] Map(AbstractSkillManifest? manifest)
        => manifest is null ? Array.Empty<ParameterSchema>() : Map(manifest.ParameterElements);

    public static ParameterSchema[] Map(XElement? manifestOrParameters)
    {
        if (manifestOrParameters is null) return Array.Empty<ParameterSchema>();

        // The name check is ordinal and case-sensitive, so an element named "parameters" is
        // treated as a parent and searched for a child.
        var parameters = manifestOrParameters.Name.LocalName == "Parameters"
            ? manifestOrParameters
            : manifestOrParameters.Element("Parameters");

        return parameters is null ? Array.Empty<ParameterSchema>() : Map(parameters.Elements());
    }

    public static ParameterSchema[] Map(string? manifestXml)
    {
        if (string.IsNullOrWhiteSpace(manifestXml)) return Array.Empty<ParameterSchema>();

        // Only XmlException is caught and turned into an empty result; any other exception
        // propagates.
        try { return Map(XElement.Parse(manifestXml)); }
        catch (System.Xml.XmlException) { return Array.Empty<ParameterSchema>(); }
    }

    /// <summary>
    /// A null sequence counts as empty. Elements that yield nothing (unknown names, Debug-only,
    /// missing id) drop out, and a struct can contribute many entries.
    /// </summary>
    public static ParameterSchema[] Map(IEnumerable<XElement> parameterElements)
        => (parameterElements ?? Enumerable.Empty<XElement>())
            .SelectMany(e => MapOne(e, null))
            .ToArray();

    public static string ToJson(IEnumerable<ParameterSchema> parameters)
        => JsonSerializer.Serialize(parameters.ToArray(), Json);

    static IEnumerable<ParameterSchema> MapOne(XElement e, string? prefix)
    {
        // The Debug match is case-sensitive, so ShowIf="debug" is still mapped.
        if (string.Equals(Attr(e, "ShowIf"), "Debug", StringComparison.Ordinal)) yield break;

        var id = Attr(e, "Id") ?? Attr(e, "Identifier");
        if (string.IsNullOrEmpty(id)) yield break;

        // A child "Left" inside a struct with Id "Margins" is named "Margins.Left", and each
        // deeper struct adds another dotted segment.
        var name     = prefix is null ? id : $"{prefix}.{id}";
        // The fallback label is built from the bare id, not from the prefixed name.
        var label    = Attr(e, "Title") ?? StringUtils.SplitCamelCase(id);
        var help     = Attr(e, "HelpTooltip") ?? Attr(e, "HelpText");
        var required = Bool(Attr(e, "Required") ?? Attr(e, "IsRequired")) ?? false;
        var def      = Attr(e, "DefaultValue");
        // A default wrapped in braces after trimming, such as "{Width}", counts as an expression
        // and gives no fixed default.
        var fixedDefault = def is not null && !IsExpression(def) ? def : null;

        ParameterSchema Make(string kind, string type, string? description = null) => new()
        {
            Name        = name,
            Kind        = kind,
            Type        = type,
            Label       = label,
            Description = help ?? description,
            Required    = required
        };

        // Element names are matched case-insensitively. Names not listed below fall through the
        // switch and yield nothing.
        switch (e.Name.LocalName.ToLowerInvariant())
        {
            case "text":
            case "textbox":
                yield return Make("Text", "string") with { Default = Value(fixedDefault) };
                yield break;

            case "check":
            case "checkbox":
            {
                // With no DefaultValue the default is false. An expression or unparsable text
                // gives no default, and "True" parses as true.
                yield return Make("Check", "boolean") with
                {
                    Default = def is not null
                        ? (Bool(fixedDefault) is { } dv ? JsonValue.Create(dv) : null)
                        : JsonValue.Create(false)
                };
                yield break;
            }

            // Min/Minimum, Max/Maximum and Step/Increment/Incr; a slider prefers Step.
            case "slider":
            case "number":
            {
                var isSlider = e.Name.LocalName.Equals("slider", StringComparison.OrdinalIgnoreCase);
                // The minimum defaults to 0, while a missing or non-numeric maximum stays null and
                // is omitted from the JSON.
                var min  = Number(Attr(e, "Minimum") ?? Attr(e, "Min")) ?? 0d;
                var max  = Number(Attr(e, "Maximum") ?? Attr(e, "Max"));
                var step =
                    isSlider
                        ? Attr(e, "Step") ?? Attr(e, "Increment") ?? Attr(e, "Incr")
                        : Attr(e, "Increment") ?? Attr(e, "Incr") ?? Attr(e, "Step");
                var incr = Number(step) ?? 1d;
                var def0 = Number(fixedDefault); // an expression default has no fixed number
                // Min 0, Step 1 and DefaultValue 5 give type "integer" with default 5. Step 0.5
                // makes it "number". The maximum plays no part in this choice.
                var whole = IsWhole(incr) && IsWhole(min) &&
                            (def0 is null || IsWhole(def0.Value));
                yield return Make(isSlider ? "Slider" : "Number", whole ? "integer" : "number") with
                {
                    Default  = def0 is { } d ? (whole ? JsonValue.Create((long)d) : JsonValue.Create(d)) : null,
                    Minimum  = min,
                    Maximum  = max,
                    Step     = incr
                };
                yield break;
            }

            // <Items> holding one element per choice, each with Id and Title.
            case "options":
            case "radio":
            case "select":
            {
                // A missing Items element yields no choices, and items marked ShowIf="Debug" are
                // dropped before mapping.
                var items = e.Element("Items")?.Elements()
                                .Where(i => !string.Equals(Attr(i, "ShowIf"), "Debug", StringComparison.Ordinal))
                            ?? Enumerable.Empty<XElement>();
                // Items without an Id are skipped, and a missing Title falls back to the Id.
                var choices = items
                    .Select(i => (Option: Attr(i, "Id"), Title: Attr(i, "Title")))
                    .Where(i => i.Option is not null)
                    .Select(i => new ParameterChoice(i.Option!, i.Title ?? i.Option!))
                    .ToArray();

                // A fixed default is matched case-insensitively and the choice's own spelling is
                // used. An unmatched or absent default selects the first choice, but an expression
                // default selects none.
                var selected = choices.FirstOrDefault(i => string.Equals(i.Value, fixedDefault, StringComparison.OrdinalIgnoreCase))
                               ?? (def is null || !IsExpression(def) ? choices.FirstOrDefault() : null);

                // With nothing to choose from, the parameter degrades to a plain text field.
                if (choices.Length == 0)
                {
                    yield return Make("Text", "string") with { Default = Value(fixedDefault) };
                    yield break;
                }

                // "select" becomes Select; "options" and "radio" both become Options.
                yield return Make(e.Name.LocalName.Equals("select", StringComparison.OrdinalIgnoreCase) ? "Select" : "Options", "string") with
                {
                    Default = selected is null ? null : JsonValue.Create(selected.Value),
                    Enum    = choices
                };
                yield break;
            }

            case "color":
                yield return Make("Color", "string", ColorFormat) with { Default = Value(fixedDefault) };
                yield break;

            case "font":
                yield return Make("Font", "string", FontFormat) with { Default = Value(fixedDefault) };
                yield break;

            // ShowMarginEditors="true" adds the margins to the expected format.
            case "alignment":
                yield return Make("Alignment", "string",
                        Bool(Attr(e, "ShowMarginEditors")) == true ? AlignmentMarginsFormat : AlignmentFormat)
                    with { Default = Value(fixedDefault) };
                yield break;

            case "imageresize":
            case "resize":
                // Resize values are exposed as Text with a fixed format; without a fixed default
                // the value is 100 percent in both directions.
                yield return Make("Text", "string", ResizeFormat) with { Default = Value(fixedDefault ?? "100,100,Fit,Percent,true") };
                yield break;

            // A grouping whose children are mapped with its name as a prefix.
            case "struct":
            {
                // Children whose name starts with "Struct." are skipped. The struct itself yields
                // no entry, so its own label, help and Required flag are not emitted.
                foreach (var child in e.Elements().Where(c => !c.Name.LocalName.StartsWith("Struct.", StringComparison.Ordinal)))
                    foreach (var nested in MapOne(child, name))
                        yield return nested;
                yield break;
            }
        }
    }

    static JsonNode? Value(string? text) => text is null ? null : JsonValue.Create(text);
    static string? Attr(XElement e, string name) => e.Attribute(name)?.Value;
    /// <summary>
    /// Trimming first lets padded text such as " {X} " still count as an expression.
    /// </summary>
    static bool IsExpression(string value) => (value = value.Trim()).StartsWith('{') && value.EndsWith('}');
    /// <summary>
    /// bool.TryParse ignores case, so "TRUE" parses, while null or "yes" gives null.
    /// </summary>
    static bool? Bool(string? value) => bool.TryParse(value?.Trim(), out var v) ? v : null;
    /// <summary>
    /// Invariant culture means "0.5" parses on every machine, while "0,5" fails and yields null.
    /// </summary>
    static double? Number(string? value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// The tolerance counts values within 1e-9 of a whole number as whole, and Abs covers
    /// negatives, since -3 % 1 is negative zero.
    /// </summary>
    static bool IsWhole(double d) => Math.Abs(d % 1) < 1e-9;
}
