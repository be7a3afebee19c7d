using System.Collections.ObjectModel;

namespace Valbera.Theme.Controls.SuggestionControl;

/// <summary>
/// One suggested command: Label is shown, ToolTip explains it, Command is what it runs.
/// </summary>
public class SuggestionItem
{
    public string Command { get; set; }

    public string Label { get; set; }

    public string? ToolTip { get; set; }

    /// <summary>
    /// True for an interest fetched from outside, false for a built-in recommendation.
    /// </summary>
    public bool IsExternal { get; set; }

    public override string ToString() => Label;
}

/// <summary>
/// The suggestions of one category, with how many commands the category holds in all.
/// </summary>
public class SuggestionGroup
{
    public string Category { get; set; }

    public int CategoryCount { get; set; }

    public int GroupIndex { get; set; }

    public ObservableCollection<SuggestionItem> Items { get; set; } = new();
}
