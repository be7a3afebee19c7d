namespace Valbera.Integration;

/// <summary>
/// A reserved Skill parameter-dictionary key carrying the COMPLETE list of
/// selectable options for a `menu` option-surface parameter (which caps at
/// three primary buttons + "Other…").
///
/// Why a reserved key in the params dictionary rather than a field on
/// <see cref="Valbera.Models.SkillParameter"/>: the copilot SchemaGenerator's
/// Swagger test suite pins exact byte-counts of the emitted cmdlet JSON Schema
/// (and an offline twin mirror), and every cmdlet's `Parameters` setter applies
/// a CLOSED adjacent-defaultness skeleton regardless of optionSurface. Any new
/// SkillParameter property changes that pinned object shape corpus-wide.
///
/// Instead, cmdlets inject the choice list into the params dictionary ONLY for
/// a `kind: "menu"` parameter with more than three resolved options (never
/// seen by the schema generator - Parameters setters bypass it), and
/// SkillParameterViewModel strips it back out into its own observable
/// property before the cmdlet's first dictionary read. It is NEVER forwarded
/// into a skill's input envelope.
///
/// The value is a string[] of values (the label is identical). Absent when
/// providers is non-empty - providers carry the source live.
/// </summary>
public static class ParameterChoices
{
    /// <summary>
    /// The reserved params-dictionary key (leading double underscore: can't
    /// collide with a skill-declared parameter name).
    /// </summary>
    public const string Key = "__choices";
}
