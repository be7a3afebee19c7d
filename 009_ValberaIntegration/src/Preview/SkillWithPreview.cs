namespace Valbera.Integration.Preview;

/// <summary>
/// A skill that shows a preview of type T.
/// </summary>
public abstract class SkillWithPreview<T> : AbstractAssemblySkill
{
}
