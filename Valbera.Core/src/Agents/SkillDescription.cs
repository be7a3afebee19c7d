namespace Valbera.Core.Agents;

/// <summary>
/// The description of one command as an agent reads it: what it is called,
/// the skill it belongs to, and the parameters it has to be run with.
/// </summary>
public sealed class SkillDescription
{
	/// <summary>The command this description is for.</summary>
	public string? Command { get; init; }

	/// <summary>The version of this document's own shape.</summary>
	public int SchemaVersion { get; init; } = 1;

	/// <summary>The skill the command is offered as, if it is one.</summary>
	public DescribedSkill? Skill { get; init; }

	/// <summary>Which engine answered. Settable, so the caller can override it.</summary>
	public string? Source { get; set; }

	/// <summary>Other commands worth asking about.</summary>
	public string[] Alternatives { get; init; } = Array.Empty<string>();

	/// <summary>The parameters the command is run with.</summary>
	public ParameterSchema[] Parameters { get; init; } = Array.Empty<ParameterSchema>();
}
