using System.Collections.Generic;
using System.Linq;
using Valbera.Core.Agents;

namespace Valbera.ViewModels.Agents;

public sealed class ReviewFileViewModel
{
    public ReviewFileViewModel(PlannedChange change)
    {
        Change = change;
        AgentName = change.AgentName;
        File = change.File;
        Kind = (change.Kind == AgentIntegrationKind.Skill ? "Skill" : "MCP Server") + " · " + ActionText(change.Action);
        // Removed lines come before added ones, each marked with "- " or "+ ".
        var lines = change.LinesRemoved.Select(l => "- " + l)
            .Concat(change.LinesAdded.Select(l => "+ " + l)).ToList();
        // A change that writes nothing shows its reason instead of an empty diff.
        if (lines.Count == 0 && change.Reason is not null)
        {
            lines.Add(change.Reason);
        }

        // Files deleted along with the change come first, so they are not missed.
        lines.InsertRange(0, change.AlsoDeletes.Select(p => $"× Also deletes {p}"));
        // The note comes before everything else.
        if (change.Note is not null)
        {
            lines.Insert(0, change.Note);
        }

        Lines = string.Join("\n", lines);
        IsSkipped = !change.WillWrite;
        // A long change gets a one-line summary above its lines.
        if (change.LinesAdded.Count + change.LinesRemoved.Count > SummaryFrom)
        {
            var parts = new List<string>();
            if (change.LinesAdded.Count > 0)
            {
                parts.Add($"Adds {change.LinesAdded.Count} lines");
            }

            if (change.LinesRemoved.Count > 0)
            {
                // The word is lowercased when it follows "Adds", giving "Adds 7 lines, removes 6
                // lines".
                parts.Add($"{(parts.Count > 0 ? "removes" : "Removes")} {change.LinesRemoved.Count} lines");
            }

            Summary = string.Join(", ", parts)
                      + (change.Kind == AgentIntegrationKind.Skill
                          ? ": Valbera's own skill file. The text is below."
                          : ". The lines are below.");
        }
    }

    /// <summary>
    /// A change with more changed lines than this gets a summary.
    /// </summary>
    private const int SummaryFrom = 12;

    public string? Summary { get; }

    public PlannedChange Change { get; }

    public string AgentName { get; }
    public string File { get; }
    public string Kind { get; }
    public string Lines { get; }
    public bool IsSkipped { get; }

    public static string ActionText(ChangeAction action) => action switch
    {
        ChangeAction.Create => "new file",
        ChangeAction.Add => "add an entry",
        ChangeAction.Update => "update the entry",
        ChangeAction.Remove => "remove the entry",
        ChangeAction.Delete => "delete the file",
        ChangeAction.Foreign => "left alone",
        _ => "no change",
    };
}
