/*
 * Abstract skill base whose only addition is reporting its skill type as Exporter.
 */
namespace Valbera.Integration;

public abstract class AbstractAssemblyExportSkill : AbstractSkill
{
    public override SkillType GetSkillType()
    {
        return SkillType.Exporter;
    }
}
