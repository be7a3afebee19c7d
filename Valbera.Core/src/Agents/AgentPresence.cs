using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Valbera.Core.Agents;

/// <summary>
/// What a detection of the agents on this machine concluded — which ones are there, and of
/// those, which valbera is already set up for. "Not integrated" is not "not found".
/// </summary>
/// <param name="Found">Ids of the agents present on this machine.</param>
/// <param name="Integrated">Of those, the ones where valbera is set up — a config entry or an installed skill.</param>
public sealed record AgentPresence(IReadOnlyList<string> Found, IReadOnlyList<string> Integrated)
{
    /// <summary>Nothing found and nothing integrated.</summary>
    public static readonly AgentPresence None = new(Array.Empty<string>(), Array.Empty<string>());

    /// <summary>Found, but valbera is not set up for it.</summary>
    public IReadOnlyList<string> NotIntegrated =>
        Found.Except(Integrated, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Detects which agents are present on this machine, and of those which valbera is
    /// already set up for.
    /// </summary>
    /// <param name="knownIntegrated">
    /// Ids already known to be set up; a present agent with one of these ids counts as integrated.
    /// </param>
    public static AgentPresence Detect(AgentEnvironment environment,
        IEnumerable<string> knownIntegrated = null)
    {
        // A null list counts as no known ids, and ids compare without regard to case.
        var known = new HashSet<string>(knownIntegrated ?? [], StringComparer.OrdinalIgnoreCase);
        // The installer here is used only to look, not to change anything.
        var installer = new AgentInstaller(environment, new McpServerCommand("valberacli", ["mcp"]), "");
        var detected = installer.Detect().Select(d => d.Item1).ToList();
        // Only agents actually found whose entry is already in place count through their config.
        var withEntry = installer.Inspect()
            .Where(s => s.Found && s.Mcp?.State == IntegrationState.Installed)
            .Select(s => s.Agent.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Any of three signs is enough: known from outside, a config entry, or a skill file
        // already on disk for an agent that supports skills.
        var integrated = detected.Where(a => known.Contains(a.Id) || withEntry.Contains(a.Id)
                                             || (a.SupportsSkill && File.Exists(environment.SkillFile(a))))
            .Select(a => a.Id).ToList();
        return new AgentPresence(detected.Select(a => a.Id).ToList(), integrated);
    }

    /// <summary>Lists are written as comma-separated strings. Blank or missing is none.</summary>
    public static IReadOnlyList<string> ParseList(string list) =>
        string.IsNullOrWhiteSpace(list) ? Array.Empty<string>()
            : list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Duplicates differing only in case are written once, keeping the first spelling.
    /// </summary>
    public static string FormatList(IEnumerable<string> ids) => string.Join(",", ids.Distinct(StringComparer.OrdinalIgnoreCase));
}

/// <summary>
/// The detection behind <see cref="AgentPresence.Detect"/>, run off the caller's thread and
/// answered within <see cref="MaxWait"/>. A detection still in progress is shared by every
/// caller until <see cref="Invalidate"/> is called. Null where nothing was found in time
/// or detection failed.
/// </summary>
public sealed class AgentPresenceProvider
{
    /// <summary>How long a caller waits for a detection before getting no answer.</summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(1);

    private readonly Func<AgentEnvironment> _environment;
    private readonly Func<IEnumerable<string>> _knownIntegrated;
    private readonly object _lock = new();
    private Task<AgentPresence> _detection;

    /// <param name="environment">Read at detection time.</param>
    /// <param name="knownIntegrated">Read at detection time.</param>
    public AgentPresenceProvider(Func<AgentEnvironment> environment,
        Func<IEnumerable<string>> knownIntegrated)
    {
        _environment = environment;
        _knownIntegrated = knownIntegrated;
    }

    public async Task<AgentPresence> GetAsync()
    {
        Task<AgentPresence> detection;
        // Under the lock, concurrent callers all get the same running detection instead of
        // starting several.
        lock (_lock)
            detection = _detection ??= Task.Run(() =>
            {
                // A failing detection yields null rather than a faulted task, so every waiter gets
                // no answer instead of an exception.
                try { return AgentPresence.Detect(_environment(), _knownIntegrated()); }
                catch (Exception) { return null; }
            });
        // The detection keeps running after the wait expires, so a later call can still pick up
        // its result.
        var finishedFirst = await Task.WhenAny(detection, Task.Delay(MaxWait)).ConfigureAwait(false) == detection;
        return finishedFirst ? await detection.ConfigureAwait(false) : null;
    }

    /// <summary>The next <see cref="GetAsync"/> detects afresh.</summary>
    public void Invalidate()
    {
        // A detection already running is not stopped; callers holding it still receive its result.
        lock (_lock)
            _detection = null;
    }
}
