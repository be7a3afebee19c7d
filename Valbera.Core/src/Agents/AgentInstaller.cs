using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valbera.Core.Agents;

/// <summary>
/// Finds the AI agents of the <see cref="AgentCatalog"/> on a computer, says where Valbera stands in
/// each, plans what adding or removing Valbera changes, and applies a plan. Valbera's MCP entry is
/// named <see cref="EntryName"/>; its skill carries <see cref="AgentReadme.SkillMarker"/>. What an
/// install changed is kept in the environment's manifest, so a removal undoes that and nothing else.
/// </summary>
public sealed class AgentInstaller
{
    public const string EntryName = "valbera";

    private readonly AgentEnvironment _environment;
    private readonly McpServerCommand _command;
    private readonly string _skill;

    public AgentInstaller(AgentEnvironment environment, McpServerCommand command, string skillMarkdown)
    {
        _environment = environment;
        _command = command;
        _skill = skillMarkdown;
    }

    /// <summary>Catalog agents that exist on this OS.</summary>
    private IEnumerable<AgentDefinition> Agents => AgentCatalog.All.Where(a => a.ExistsOn(_environment.Os));

    /// <summary>The agents found on this computer, each with the path that gave it away.</summary>
    public IReadOnlyList<(AgentDefinition Agent, string Path)> Detect() =>
        Agents.Select(a => (Agent: a, Path: FoundPath(a))).Where(d => d.Path != null).ToList();

    private string FoundPath(AgentDefinition agent) =>
        agent.DetectPaths.Select(_environment.Resolve).FirstOrDefault(p => p != null && (File.Exists(p) || Directory.Exists(p)));

    /// <summary>Every catalog agent of this OS, found or not, with its skill and MCP integrations.</summary>
    public IReadOnlyList<AgentStatus> Inspect()
    {
        var manifest = AgentInstallManifest.Load(_environment.ManifestFile);
        return Agents.Select(a =>
        {
            var found = FoundPath(a);
            return new AgentStatus
            {
                Agent = a,
                Found = found != null,
                FoundPath = found,
                Running = found != null && _environment.IsRunning(a),
                Skill = a.SupportsSkill ? Look(a, AgentIntegrationKind.Skill, manifest).Status : null,
                Mcp = a.SupportsMcp ? Look(a, AgentIntegrationKind.Mcp, manifest).Status : null
            };
        }).ToList();
    }

    /// <summary>What adding the selected integrations changes, one line per agent and kind.</summary>
    public IReadOnlyList<PlannedChange> PlanInstall(IEnumerable<AgentSelection> selections)
    {
        var manifest = AgentInstallManifest.Load(_environment.ManifestFile);
        var plan = new List<PlannedChange>();
        foreach (var selection in selections)
        {
            var agent = AgentCatalog.Find(selection.AgentId);
            if (agent == null) continue;
            foreach (var kind in selection.Kinds.Distinct())
            {
                if (!agent.SupportedKinds.Contains(kind))
                {
                    plan.Add(new PlannedChange { Agent = agent.Id, AgentName = agent.DisplayName, Kind = kind, Action = ChangeAction.Skip,
                        Reason = $"{agent.DisplayName} takes no {(kind == AgentIntegrationKind.Skill ? "skill" : "MCP server")}" });
                    continue;
                }
                plan.Add(PlanAdd(agent, Look(agent, kind, manifest)));
            }
        }
        return plan;
    }

    /// <summary>
    /// What removing Valbera changes, for the named agents or, with null, every agent of this OS.
    /// Agents with nothing of Valbera's are listed only when named.
    /// </summary>
    public IReadOnlyList<PlannedChange> PlanUninstall(IEnumerable<string> agentIds)
    {
        var manifest = AgentInstallManifest.Load(_environment.ManifestFile);
        var agents = agentIds == null ? Agents : agentIds.Select(AgentCatalog.Find).Where(a => a != null).DistinctBy(a => a.Id);
        var plan = new List<PlannedChange>();
        foreach (var agent in agents)
            foreach (var kind in agent.SupportedKinds)
            {
                var look = Look(agent, kind, manifest);
                if (look.Status.State != IntegrationState.NotInstalled || agentIds != null)
                    plan.Add(PlanRemove(agent, look, manifest));
            }
        return plan;
    }

    /// <summary>
    /// Writes the changes that write, each only if its file is still as the plan found it. Lines that
    /// write nothing come back as they are: up to date and absent ones as done, the others failed.
    /// </summary>
    public IReadOnlyList<AppliedChange> Apply(IEnumerable<PlannedChange> changes)
    {
        var manifest = AgentInstallManifest.Load(_environment.ManifestFile);
        var applied = new List<AppliedChange>();
        foreach (var change in changes)
        {
            if (!change.WillWrite)
            {
                var ok = change.Action is ChangeAction.UpToDate or ChangeAction.Unchanged or ChangeAction.Absent;
                applied.Add(new AppliedChange { Change = change, Ok = ok, Error = ok ? null : change.Reason });
                continue;
            }
            try
            {
                applied.Add(ApplyOne(change, manifest));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                applied.Add(new AppliedChange { Change = change, Error = e.Message });
            }
        }
        manifest.Save(_environment.ManifestFile);
        return applied;
    }

    private static AppliedChange ApplyOne(PlannedChange change, AgentInstallManifest manifest)
    {
        if (AgentConfigFile.Read(change.File).Text != change.PlannedAgainst)
            return new AppliedChange { Change = change, Error = "The file changed after the plan was made, so nothing was written. Run the command again." };

        var backup = change.Backup ? AgentConfigFile.Backup(change.File) : null;
        var record = manifest.Find(change.File);
        if (change.Action == ChangeAction.Delete)
        {
            File.Delete(change.File);
        }
        else
        {
            var folders = MissingFolders(Path.GetDirectoryName(change.File));
            AgentConfigFile.WriteAllText(change.File, change.NewText, new UTF8Encoding(change.Bom));
            if (change.Action is ChangeAction.Create or ChangeAction.Add or ChangeAction.Update)
                manifest.RecordInstall(change.File, change.Action == ChangeAction.Create, change.AddsContainer, folders, backup);
        }

        if (change.Action is ChangeAction.Remove or ChangeAction.Delete)
        {
            manifest.Files.Remove(change.File);
            foreach (var (path, _) in change.Deletes)
                File.Delete(path);
            // Folders the install made go too, deepest first, where nothing else has been put in them since.
            if (change.Action == ChangeAction.Delete && record != null)
                foreach (var folder in record.CreatedFolders.Where(f => Directory.Exists(f) && !Directory.EnumerateFileSystemEntries(f).Any()))
                    Directory.Delete(folder);
        }
        return new AppliedChange { Change = change, Ok = true, BackupFile = backup };
    }

    /// <summary>The folders that do not exist yet on the way to <paramref name="folder"/>, deepest first.</summary>
    private static List<string> MissingFolders(string folder)
    {
        var missing = new List<string>();
        for (var f = folder; !string.IsNullOrEmpty(f) && !Directory.Exists(f); f = Path.GetDirectoryName(f))
            missing.Add(f);
        return missing;
    }

    // --- one integration file --------------------------------------------------------------

    /// <summary>One integration as it is on disk: its status and the text it was read from.</summary>
    private sealed record Current(AgentIntegrationKind Kind, IntegrationStatus Status, string Text, bool Bom, bool InManifest);

    private Current Look(AgentDefinition agent, AgentIntegrationKind kind, AgentInstallManifest manifest)
    {
        if (kind == AgentIntegrationKind.Skill)
            return LookAt(kind, _environment.SkillFile(agent), manifest, SkillState);
        // An agent with several MCP files is looked at in the one that has Valbera, else the first.
        var looks = _environment.McpFiles(agent).Select(f => LookAt(kind, f, manifest, text => McpState(agent.McpStyle, text))).ToList();
        return looks.FirstOrDefault(l => l.Status.IsOurs) ?? looks.FirstOrDefault(l => l.Status.State != IntegrationState.NotInstalled) ?? looks[0];
    }

    private static Current LookAt(AgentIntegrationKind kind, string file, AgentInstallManifest manifest,
        Func<string, (IntegrationState State, string Detail)> state)
    {
        string text;
        bool bom;
        try
        {
            (text, bom) = AgentConfigFile.Read(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new Current(kind, new IntegrationStatus { Kind = kind, File = file, State = IntegrationState.Unreadable, Detail = "The file can't be read.", TechnicalDetail = e.Message }, null, false, false);
        }
        var inManifest = manifest.Find(file) != null;
        var (s, detail) = text == null ? (IntegrationState.NotInstalled, null) : state(text);
        // A changed entry in a file Valbera wrote to is still Valbera's: it is outdated, not foreign.
        if (s == IntegrationState.Foreign && inManifest && kind == AgentIntegrationKind.Mcp)
            s = IntegrationState.Outdated;
        return new Current(kind, new IntegrationStatus { Kind = kind, File = file, State = s, Detail = detail }, text, bom, inManifest);
    }

    private (IntegrationState, string) SkillState(string text) =>
        text == _skill ? (IntegrationState.Installed, null)
        : text.Contains(AgentReadme.SkillMarker, StringComparison.Ordinal) ? (IntegrationState.Outdated, null)
        : (IntegrationState.Foreign, "A skill Valbera did not write is in Valbera's place.");

    private (IntegrationState, string) McpState(McpEntryStyle style, string text)
    {
        if (style == McpEntryStyle.CodexToml)
        {
            var toml = TomlConfigEditor.Read(text);
            if (toml.FirstLine < 0)
                return toml.DefinedElsewhere ? (IntegrationState.Foreign, "A \"valbera\" server Valbera did not write is defined here.")
                    : toml.McpServersAssigned ? (IntegrationState.Unreadable, TomlConfigEditor.McpServersAssignedMessage)
                    : (IntegrationState.NotInstalled, null);
            return toml.Command == _command.Command && toml.Args.SequenceEqual(_command.Args) ? (IntegrationState.Installed, null)
                : toml.HasMarker ? (IntegrationState.Outdated, null)
                : (IntegrationState.Foreign, "A \"valbera\" server Valbera did not write is defined here.");
        }
        try
        {
            var found = JsonConfigEditor.Read(text, Container(style), EntryName);
            if (found.Container != null && !found.ContainerIsObject)
                return (IntegrationState.Unreadable, $"\"{Container(style)}\" is not an object.");
            return found.Entry == null ? (IntegrationState.NotInstalled, null)
                : JsonNode.DeepEquals(found.EntryValue, Entry(style)) ? (IntegrationState.Installed, null)
                : (IntegrationState.Foreign, "A \"valbera\" server Valbera did not write is defined here.");
        }
        catch (JsonException e)
        {
            return (IntegrationState.Unreadable, "The file is not valid JSON: " + e.Message);
        }
    }

    private static string Container(McpEntryStyle style) => style switch
    {
        McpEntryStyle.VsCodeServers => "servers",
        McpEntryStyle.Opencode => "mcp",
        _ => "mcpServers"
    };

    /// <summary>Valbera's entry as each kind of MCP config file spells a stdio server.</summary>
    private JsonNode Entry(McpEntryStyle style)
    {
        JsonArray Strings(IEnumerable<string> values) => new(values.Select(v => (JsonNode)JsonValue.Create(v)).ToArray());
        return style switch
        {
            McpEntryStyle.McpServersStdio or McpEntryStyle.VsCodeServers =>
                new JsonObject { ["type"] = "stdio", ["command"] = _command.Command, ["args"] = Strings(_command.Args) },
            McpEntryStyle.CopilotLocal =>
                new JsonObject { ["type"] = "local", ["command"] = _command.Command, ["args"] = Strings(_command.Args), ["tools"] = Strings(["*"]) },
            McpEntryStyle.Opencode =>
                new JsonObject { ["type"] = "local", ["command"] = Strings(_command.Args.Prepend(_command.Command)), ["enabled"] = true },
            _ => new JsonObject { ["command"] = _command.Command, ["args"] = Strings(_command.Args) }
        };
    }

    private PlannedChange PlanAdd(AgentDefinition agent, Current current)
    {
        var status = current.Status;
        var line = new PlannedChange { Agent = agent.Id, AgentName = agent.DisplayName, Kind = current.Kind, File = status.File };
        switch (status.State)
        {
            case IntegrationState.Installed:
                return With(line, ChangeAction.UpToDate, "Valbera is already added");
            case IntegrationState.Foreign:
                return With(line, ChangeAction.Foreign, status.Detail + " It is left alone.");
            case IntegrationState.Unreadable:
                return With(line, ChangeAction.Unreadable, status.Detail ?? status.TechnicalDetail);
        }

        var text = current.Text;
        var action = text == null ? ChangeAction.Create : status.State == IntegrationState.Outdated ? ChangeAction.Update : ChangeAction.Add;
        IReadOnlyList<string> added, removed;
        string newText;
        var addsContainer = status.State == IntegrationState.NotInstalled;
        if (current.Kind == AgentIntegrationKind.Skill)
        {
            (newText, added, removed) = (_skill, Lines(_skill), Lines(text));
        }
        else
        {
            try
            {
                if (agent.McpStyle == McpEntryStyle.CodexToml)
                {
                    var edit = TomlConfigEditor.Upsert(text, _command);
                    (newText, added, removed) = (edit.Text, edit.LinesAdded, edit.LinesRemoved);
                }
                else
                {
                    addsContainer = text == null || JsonConfigEditor.Read(text, Container(agent.McpStyle), EntryName).Container == null;
                    var edit = JsonConfigEditor.Upsert(text, Container(agent.McpStyle), EntryName, Entry(agent.McpStyle));
                    (newText, added, removed) = (edit.Text, edit.LinesAdded, edit.LinesRemoved);
                }
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                return With(line, ChangeAction.Unreadable, e.Message);
            }
        }

        return new PlannedChange
        {
            Agent = agent.Id, AgentName = agent.DisplayName, Kind = current.Kind, File = status.File, Action = action,
            Reason = action == ChangeAction.Update ? "Valbera's entry points at another Valbera" : null,
            LinesAdded = added, LinesRemoved = removed, NewText = newText, PlannedAgainst = text, Bom = current.Bom,
            AddsContainer = addsContainer,
            // Someone else's file is copied before it is edited; Valbera's own skill is not.
            Backup = text != null && current.Kind == AgentIntegrationKind.Mcp,
            RestartNeeded = agent.RestartNeeded
        };
    }

    private PlannedChange PlanRemove(AgentDefinition agent, Current current, AgentInstallManifest manifest)
    {
        var status = current.Status;
        var line = new PlannedChange { Agent = agent.Id, AgentName = agent.DisplayName, Kind = current.Kind, File = status.File };
        switch (status.State)
        {
            case IntegrationState.NotInstalled:
                return With(line, ChangeAction.Absent, "Valbera is not added here");
            case IntegrationState.Foreign:
                return With(line, ChangeAction.Foreign, status.Detail + " It is left alone.");
            case IntegrationState.Unreadable:
                return With(line, ChangeAction.Unreadable, status.Detail ?? status.TechnicalDetail);
        }

        var text = current.Text;
        var record = manifest.Find(status.File);
        string newText;
        IReadOnlyList<string> removed;
        if (current.Kind == AgentIntegrationKind.Skill)
        {
            (newText, removed) = ("", Lines(text));
        }
        else if (agent.McpStyle == McpEntryStyle.CodexToml)
        {
            var edit = TomlConfigEditor.Remove(text);
            (newText, removed) = (edit.Text, edit.LinesRemoved);
        }
        else
        {
            var container = Container(agent.McpStyle);
            var edit = JsonConfigEditor.Remove(text, container, EntryName);
            (newText, removed) = (edit.Text, edit.LinesRemoved);
            // The container goes too when Valbera added it and nothing else has been put in it.
            if (record?.AddedContainer == true && JsonConfigEditor.RemoveEmptyContainer(newText, container) is { } emptied)
                (newText, removed) = (emptied.Text, removed.Concat(emptied.LinesRemoved).ToList());
        }

        // A file the install created goes when nothing but Valbera's part was in it; a skill file always.
        var delete = current.Kind == AgentIntegrationKind.Skill
            || (record?.CreatedFile == true && (agent.McpStyle == McpEntryStyle.CodexToml ? newText.Trim().Length == 0 : JsonConfigEditor.IsEmptyDocument(newText)));
        // A backup of the file as it was before the install is no longer needed once the file is back to that.
        var deletes = (record?.Backups ?? [])
            .Where(b => File.Exists(b) && !delete && AgentConfigFile.Read(b).Text == newText)
            .Select(b => (b, "the copy made before Valbera was added")).ToList();
        return new PlannedChange
        {
            Agent = agent.Id, AgentName = agent.DisplayName, Kind = current.Kind, File = status.File,
            Action = delete ? ChangeAction.Delete : ChangeAction.Remove,
            LinesRemoved = removed, NewText = newText, PlannedAgainst = text, Bom = current.Bom,
            Deletes = deletes,
            Backup = !delete && deletes.Count == 0,
            RestartNeeded = agent.RestartNeeded
        };
    }

    private static PlannedChange With(PlannedChange line, ChangeAction action, string reason) => new()
    {
        Agent = line.Agent, AgentName = line.AgentName, Kind = line.Kind, File = line.File, Action = action, Reason = reason
    };

    private static IReadOnlyList<string> Lines(string text) =>
        (text ?? "").Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
}
