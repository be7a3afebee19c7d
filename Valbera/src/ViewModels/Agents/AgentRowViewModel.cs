using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Valbera.Core.Agents;

namespace Valbera.ViewModels.Agents;

/// <summary>
/// One row of the agent list: an agent Valbera can be added to, what is there now and what is to be
/// added. A row can be for an agent Valbera has never written to.
/// </summary>
public partial class AgentRowViewModel : ReactiveObject
{
    public const string Skill = "Skill";
    public const string Mcp = "MCP Server";
    public const string Both = "Both";

    /// <summary>
    /// Location starts as the found path cut to 48 characters; the branches below replace it with a
    /// status line when the row is added, outdated, foreign or unreadable.
    /// </summary>
    public AgentRowViewModel(AgentStatus status)
    {
        var agent = status.Agent;
        AgentId = agent.Id;
        Name = agent.DisplayName;
        // The line only says anything when there is a real place to point at.
        Location = MiddleTrim(status.FoundPath, 48);
        LocationTip = status.FoundPath;
        Logo = AgentLogos.For(agent.Id);

        IsAdded = status.Working;
        // Outdated means installed but not working, so a row is never both added and outdated.
        IsOutdated = !IsAdded && status.Installed;
        var foreign = status.Integrations.FirstOrDefault(
            i => i.State == IntegrationState.Foreign);
        // A foreign entry only counts when nothing of Valbera's is installed; an installed but
        // broken row is shown as outdated instead.
        IsForeign = !status.Installed && foreign is not null;
        var broken = status.Integrations.FirstOrDefault(
            i => i.State == IntegrationState.Unreadable);

        // An agent that supports neither kind still gets the MCP option, since the fallback branch
        // is the MCP one.
        KindOptions = agent.SupportsSkill && agent.SupportsMcp
            ? [Skill, Mcp, Both]
            : agent.SupportsSkill ? [Skill] : [Mcp];
        // The best kind is the skill only when the agent both defaults to and supports it; in
        // every other case it is MCP.
        _bestKind = agent.DefaultKind == AgentIntegrationKind.Skill && agent.SupportsSkill ? Skill : Mcp;
        SelectedKind = _bestKind;
        RestartNeeded = agent.RestartNeeded;
        _running = status.Running;
        TagTip = agent.DefaultKind == AgentIntegrationKind.Skill
            ? $"{Name} reads skills and can run commands, so a skill is the lightest option."
            : $"{Name} uses MCP servers, so Valbera is added as one.";

        if (IsAdded)
        {
            var kinds = status.Integrations.Where(i => i.IsOurs)
                .Select(i => i.Kind == AgentIntegrationKind.Skill ? "skill" : "MCP server");
            Location = $"Valbera already added ({string.Join(" and ", kinds)})";
            LocationTip = Location;
            IsChecked = false;
        }
        else if (IsOutdated)
        {
            // This indexes the first outdated kind, so an outdated row is expected to list at
            // least one outdated integration.
            var kinds = status.OutdatedIntegrations.Select(i => i.Kind).ToList();
            // Every outdated kind is selected, so the update brings the whole row up to date.
            SelectedKind = kinds.Count > 1 ? Both : kinds[0] == AgentIntegrationKind.Skill ? Skill : Mcp;
            Location = $"Valbera needs an update ({string.Join(" and ", kinds.Select(k => k == AgentIntegrationKind.Skill ? "skill" : "MCP server"))})";
            LocationTip = Location;
            TagTip = "What Valbera added here points at a Valbera that is no longer there. Updating changes only that.";
            IsChecked = true;
        }
        else if (IsForeign)
        {
            Location = "Has a \"valbera\" entry Valbera did not write: left alone";
            LocationTip = Location;
            IsChecked = false;
        }
        else
        {
            // A row whose config file cannot be parsed starts unchecked, so Add does not write
            // over a file it could not read.
            IsChecked = broken is null;
            if (broken is not null)
            {
                Location = $"Can't read {Path.GetFileName(broken.File)}";
                LocationTip = $"{broken.File}\n{broken.Detail}";
            }
        }

        // The tag depends on both choices, so it is raised again whenever either changes.
        this.WhenAnyValue(x => x.IsChecked, x => x.SelectedKind).Skip(1).Subscribe(_ =>
        {
            this.RaisePropertyChanged(nameof(Tag));
            this.RaisePropertyChanged(nameof(HasTag));
            Changed?.Invoke();
        });
    }

    private readonly string _bestKind;
    private readonly bool _running;
    public string AgentId { get; }
    public string Name { get; }
    public string Location { get; }

    /// <summary>The full path, for the tooltip.</summary>
    public string LocationTip { get; }

    public AgentLogo Logo { get; }

    /// <summary>Whether Valbera is already added to this agent and working.</summary>
    public bool IsAdded { get; }

    /// <summary>Added, but what was added points at a Valbera that is no longer there: offered as an update.</summary>
    public bool IsOutdated { get; }

    /// <summary>
    /// They have their own "valbera" entry that Valbera did not write. It is left alone.
    /// </summary>
    public bool IsForeign { get; }

    /// <summary>Whether the agent has to be restarted for the change to count.</summary>
    public bool RestartNeeded { get; }

    /// <summary>
    /// "Update", "Restart Needed" or "Recommended", or null when none of them applies.
    /// </summary>
    public string? Tag => IsOutdated ? "Update" : RestartNeeded && _running ? "Restart Needed" : SelectedKind == _bestKind ? "Recommended" : null;

    /// <summary>
    /// Added and foreign rows show no tag even when Tag has a value, because they offer no choice.
    /// </summary>
    public bool HasTag => CanChoose && Tag is not null;
    public string TagTip { get; }

    public bool CanChoose => !IsAdded && !IsForeign;

    /// <summary>What can be added to this agent.</summary>
    public IReadOnlyList<string> KindOptions { get; }

    public bool HasKindChoice => KindOptions.Count > 1;

    /// <summary>Whether this row is included in Add.</summary>
    [Reactive] private bool isChecked;

    /// <summary>Which of the above is to be added (<see cref="Skill"/>, <see cref="Mcp"/> or <see cref="Both"/>).</summary>
    [Reactive]

    private string selectedKind;

    /// <summary>Told when one of this row's choices changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// The kinds the selected option stands for.
    /// </summary>
    public IReadOnlyList<AgentIntegrationKind> SelectedKinds => SelectedKind switch
    {
        Skill => [AgentIntegrationKind.Skill],
        Both => [AgentIntegrationKind.Skill, AgentIntegrationKind.Mcp],
        _ => [AgentIntegrationKind.Mcp]
    };

    /// <summary>
    /// Keeps the head and the last three fifths of the path around an ellipsis so the result is
    /// exactly max long; with 48 that is 19 characters, the ellipsis and 28 characters.
    /// </summary>
    internal static string? MiddleTrim(string? path, int max = 48) =>
        path is null || path.Length <= max
            ? path
            : path[..(max - (max * 3 / 5) - 1)] + "…" + path[^(max * 3 / 5)..];
}
