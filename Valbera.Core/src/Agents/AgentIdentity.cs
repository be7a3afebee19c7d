using System.Text.RegularExpressions;

namespace Valbera.Core.Agents;

/// <summary>
/// Who is driving Valbera.
///
/// The CLI runs as an agent's subprocess, out of reach of the MCP channel. So we
/// ask, in order:
///
/// <list type="number">
///   <item><description>the <c>--agent</c> flag;</description></item>
///   <item><description><c>VALBERA_USER_AGENT</c> — scripts and CI;</description></item>
///   <item><description>a recorded MCP <c>clientInfo.name</c>, supplied by the caller — this
///         class touches no disk;</description></item>
///   <item><description><see cref="StandardVariable"/>, then environment markers, each
///         carrying its own source (see <see cref="Markers"/>).</description></item>
/// </list>
/// </summary>
public sealed record AgentIdentity(string? Agent, string? AgentSource)
{
    /// <summary>Unattributed.</summary>
    public static readonly AgentIdentity None = new(null, null);

    /// <summary>Read right after the flag, so a human overriding wins over any guess.</summary>
    public const string EnvironmentVariable = "VALBERA_USER_AGENT";

    /// <summary>
    /// Format: <c>&lt;agent_name&gt;[_&lt;hyphenated_version&gt;]</c>,
    /// whitespace and controls cleaned, falling through when absent or empty.
    /// </summary>
    public const string StandardVariable = "AI_AGENT";

    /// <summary>
    /// Applied to every source, including guessed names with a version suffix.
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>Environment variables that agent harnesses set on the commands they run.</summary>
    public static readonly IReadOnlyList<EnvMarker> Markers =
    [
        new("CLAUDECODE", "claude-code", "measured: Claude Code 2.1 sets CLAUDECODE=1 for every command it runs (2026-10-24)"),
        new("CODEX_SANDBOX", "codex", "huggingface.js agent-harnesses.ts (source-checked registry)"),
        new("CODEX_CI", "codex", "huggingface.js agent-harnesses.ts"),
        new("CODEX_THREAD_ID", "codex", "huggingface.js agent-harnesses.ts"),
        new("GEMINI_CLI", "gemini-cli", "Gemini CLI docs, tools/shell.md: run_shell_command sets GEMINI_CLI=1"),
        new("OPENCODE_CLIENT", "opencode", "huggingface.js agent-harnesses.ts"),
        new("CURSOR_AGENT", "cursor", "huggingface.js agent-harnesses.ts (Cursor CLI)"),
    ];

    /// <summary>
    /// First source wins. <paramref name="environment"/> is injectable so tests can assert
    /// precedence against a fake — calling <c>Environment.SetEnvironmentVariable</c> there
    /// would pollute the process and race the whole assembly.
    /// </summary>
    public static AgentIdentity Resolve(string? flag, string? mcpClient = null,
        Func<string, string?>? environment = null)
    {
        // Tests pass a fake lookup; only the null default reads the real process environment.
        environment ??= Environment.GetEnvironmentVariable;

        if (Clean(flag) is { } fromFlag)
            return new AgentIdentity(fromFlag, "flag");

        if (Clean(environment(EnvironmentVariable)) is { } fromEnv)
            return new AgentIdentity(fromEnv, "env");

        if (Clean(mcpClient) is { } fromMcp)
            return new AgentIdentity(fromMcp, "mcp");

        // Guess output already passed through Clean in ParseStandard, but marker names are cleaned
        // here too, capping every source alike.
        if (Clean(Guess(environment)) is { } guessed)
            return new AgentIdentity(guessed, "guess");

        return None;
    }

    /// <summary>
    /// Remove control characters, trim, cap at <see cref="MaxLength"/>. Empty → null.
    /// </summary>
    public static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        // Controls are stripped before trimming, so a value made only of controls and spaces ends
        // up empty and is caught by the next check.
        var cleaned = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (cleaned.Length == 0) return null;

        // TrimEnd after slicing drops trailing spaces the 64-character cut can leave, so the
        // result may be shorter than MaxLength.
        return cleaned.Length <= MaxLength ? cleaned : cleaned[..MaxLength].TrimEnd();
    }

    /// <summary>
    /// Drop a <c>/version</c> suffix as <see cref="ParseStandard"/> writes it and lowercase,
    /// so dispatch keys don't shear under a version.
    /// </summary>
    public static string? Normalise(string? agent)
    {
        if (string.IsNullOrWhiteSpace(agent)) return null;
        var name = agent.Split('/')[0].Trim().ToLowerInvariant();
        // Normalise splits at the first slash before this, so "Claude Code/2.1" becomes
        // "claude-code", which matches the marker keys.
        name = Regex.Replace(name, @"\s+", "-");   // runs of whitespace → one hyphen
        return name.Length == 0 ? null : name;
    }

    /// <summary>
    /// <see cref="StandardVariable"/>, then <see cref="Markers"/>. Null when neither is set.
    /// </summary>
    public static string? Guess(Func<string, string?>? environment = null)
    {
        environment ??= Environment.GetEnvironmentVariable;

        var standard = ParseStandard(environment(StandardVariable));
        foreach (var (variable, agent, _) in Markers)
        {
            // Markers are walked in list order, and the first one that is set and not blank
            // decides the agent. When several harness variables are present, their order in
            // Markers settles which agent wins.
            if (string.IsNullOrWhiteSpace(environment(variable))) continue;

            // When AI_AGENT names the same agent as the marker, keep it for its version;
            // when they disagree, the marker wins.
            return standard is not null && Normalise(standard) == agent ? standard : agent;
        }

        // This is reached only when no marker is set; AI_AGENT alone then stands, or null if it
        // was absent.
        return standard;
    }

    /// <summary>
    /// Parse <c>&lt;agent_name&gt;[_&lt;hyphenated_version&gt;]</c>.
    /// Hyphens in the version become dots: <c>0-3-0</c> → <c>0.3.0</c>, written as
    /// <c>name/0.3.0</c>. Digits-and-hyphens only: a qualifier that isn't a version is dropped.
    /// </summary>
    public static string? ParseStandard(string? value)
    {
        value = Clean(value);
        if (value is null) return null;

        // Splitting at every underscore means a name that itself contains an underscore keeps only
        // its first piece.
        var parts = value.Split('_');
        var name = parts[0].Trim();
        if (name.Length == 0) return null;

        // Only the first underscore segment is read as a version, so "codex_0-3-0_x" gives
        // "codex/0.3.0". A second segment such as "beta" is dropped and only the name is kept.
        if (parts.Length > 1 && Regex.IsMatch(parts[1], @"^\d+(-\d+)*$"))
            return name + "/" + parts[1].Replace('-', '.');

        return name;
    }

    /// <summary>An environment variable an agent sets, the agent it names, and where that is documented.</summary>
    public sealed record EnvMarker(string Variable, string Agent, string Source);
}
