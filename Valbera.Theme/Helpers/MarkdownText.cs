using System.Text.RegularExpressions;
using Avalonia.Data.Converters;

namespace Valbera.Theme.Helpers;

/// <summary>
/// Tells markdown text from plain text, so plain text is shown in a light text block and
/// markdown in a markdown viewer.
/// </summary>
public static partial class MarkdownText
{
    [GeneratedRegex(@"\[[^\]]+\]\([^)]+\)|\*\*|__|`|^\s{0,3}(#{1,6}\s|[-*+]\s|\d+\.\s|>)", RegexOptions.Multiline)]
    private static partial Regex MarkdownSyntax();

    [GeneratedRegex(@"\[([^\]]+)\]\([^)]+\)")]
    private static partial Regex Link();

    public static bool IsMarkdown(string? text) => !string.IsNullOrEmpty(text) && MarkdownSyntax().IsMatch(text);

    /// <summary>
    /// The text with links reduced to their label and emphasis marks removed.
    /// </summary>
    public static string? ToPlain(string? text) =>
        text is null ? null : Link().Replace(text, "$1").Replace("**", "").Replace("__", "").Replace("`", "");

    public static readonly IValueConverter IsMarkdownConverter = new FuncValueConverter<string?, bool>(IsMarkdown);
    public static readonly IValueConverter IsPlainConverter = new FuncValueConverter<string?, bool>(e => !string.IsNullOrEmpty(e) && !IsMarkdown(e));
    public static readonly IValueConverter ToPlainConverter = new FuncValueConverter<string?, string?>(ToPlain);
}
