namespace Valbera.Core.Agents;

/// <summary>
/// A skill as it is listed: its id, the plugin that offers it, and where it
/// runs.
/// </summary>
public sealed class DescribedSkill
{
	public string? Id { get; init; }
	public string? Plugin { get; init; }

	/// <summary>
	/// The skill's own view of where it runs and on which platforms.
	/// </summary>
	public bool Local { get; init; }
	public bool Cloud { get; init; }
	public string[] Platforms { get; init; } = Array.Empty<string>();
}
