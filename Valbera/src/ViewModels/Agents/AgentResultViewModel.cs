using System.Collections.Generic;
using System.Linq;
using Valbera.Core.Agents;

namespace Valbera.ViewModels.Agents;

public sealed class AgentResultViewModel
{
    public AgentResultViewModel(string name, IReadOnlyList<AppliedChange> changes, AgentStatus? status, bool removal)
    {
        Name = name;
        // A Foreign change is counted as a failure here even when its Ok is true.
        var failure = changes.FirstOrDefault(c => c.Change.Action == ChangeAction.Foreign);
        // A file Valbera left alone is not an error, but it must not stand on a green mark either.
        // When something else was written, the row reads as partly added.
        var reviewed = changes.Any(c => c.Ok && c.Change.WillWrite);
        // A single foreign change turns the mark into a cross even when every write succeeded.
        Ok = changes.All(c => c.Ok) && failure is null;
        Kinds = string.Join(" + ", changes.Select(c => c.Change.Kind == AgentIntegrationKind.Skill ? "Skill" : "MCP Server").Distinct());
        // A restart is asked for only while the agent is running, whether a change or the agent
        // itself needs it.
        RestartNeeded = status?.Running == true && (changes.Any(c => c.Change.RestartNeeded) || status.Agent.RestartNeeded);
        var error = changes.FirstOrDefault(c => !c.Ok);
        // Precedence is an error first, then a foreign file, then the plain removal or ready text.
        Note = error is not null ? error.Error
            : failure is not null
                ? (reviewed ? "Partly Added" : removal ? "Not Removed" : "Not Added") + ". " + failure.Change.Reason
                : removal
                    ? RestartNeeded ? "Removed. Restart " + name : "Removed"
                    : RestartNeeded ? "Restart " + name : "Ready";
    }

    public string Name { get; }
    public string Kinds { get; }
    public bool Ok { get; }
    public bool RestartNeeded { get; }
    public string Note { get; }

    public string Mark => Ok ? "✓" : "✕";
}
