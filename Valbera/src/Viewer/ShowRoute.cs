namespace Valbera.Viewer;

/// <summary>
/// A Show skill id and whether its output can be played.
/// </summary>
public sealed record ShowRoute(string? SkillId, bool IsPlayable);
