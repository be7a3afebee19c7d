namespace Valbera.Integration;

/// <summary>
/// The base of skills loaded from a plugin assembly.
/// </summary>
public abstract class AbstractAssemblySkill : AbstractSkill
{
}
