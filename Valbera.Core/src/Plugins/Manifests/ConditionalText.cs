/*
 * Pairs a text with an optional show-if expression; both may be null and are stored exactly as
 * given.
 */
using System.Diagnostics.CodeAnalysis;

namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// Conditional Text
/// </summary>
[SuppressMessage("ReSharper", "MemberCanBeInternal")]
public class ConditionalText
{
    public string? Text { get; set; }
    public string? ShowIfExpr { get; set; }

    public ConditionalText(string? text, string? showIfExpr)
    {
        Text = text;
        ShowIfExpr = showIfExpr;
    }
}
