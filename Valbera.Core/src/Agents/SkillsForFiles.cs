namespace Valbera.Core.Agents;

/// <summary>
/// One command's entry on <c>--skills-for-files</c>: what the command is, where
/// it runs, and which file type it makes.
/// </summary>
public sealed class SkillCommand
{
	public string? Command { get; init; }
	public string? Subcommand { get; init; }
	public string? Kind { get; init; }

	/// <summary>The file type this command makes.</summary>
	public string? ToFileType { get; init; }
	/// <summary>
	/// Null means not stated, unlike the non-nullable flags on `DescribedSkill`.
	/// </summary>
	public bool? Local { get; init; }
	public bool? Cloud { get; init; }
	public string[]? Platforms { get; init; }
}

/// <summary>
/// What an engine can do with files: the commands that take files in, and the
/// vocabulary of file types they are described with.
/// </summary>
public sealed class SkillsForFiles
{
	public int SchemaVersion { get; init; } = 1;

	/// <summary>
	/// Which engine answered. Settable, so the caller can override what was
	/// computed.
	/// </summary>
	public string? Source { get; set; }
	public string[] FileTypes { get; init; } = Array.Empty<string>();
	/// <summary>
	/// Settable, unlike the other lists, so the command list can be replaced after it is built.
	/// </summary>
	public SkillCommand[] Commands { get; set; } = Array.Empty<SkillCommand>();
}
