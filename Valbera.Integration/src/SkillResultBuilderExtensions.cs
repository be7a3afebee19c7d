/*
 * Sets the cloud data on a SkillResult in place and returns that same instance so calls can be
 * chained.
 */
namespace Valbera.Integration;

public static class SkillResultBuilderExtensions
{
    public static SkillResult WithCloudData(this SkillResult skillResult, CloudSkillResultData data)
    {
        skillResult.CloudSkillData = data;
        return skillResult;
    }
}
