/*
 * Keeps credit totals per currency id, with two ways to combine them, and CloudSkillResultData
 * holding an external id and a credit count. Merge returns the other list when one is null;
 * otherwise it sums credits per currency and drops entries with no currency. Consolidate also sums
 * per currency, but it keeps the null-currency group.
 */
namespace Valbera.Integration;

public class SkillCost
{
    public SkillCost(int credits, int? creditCurrencyId)
    {
        this.Credits = credits;
        this.CreditCurrencyId = creditCurrencyId;
    }

    public int Credits { get; set; }
    public int? CreditCurrencyId { get; set; }

    public static SkillCost Empty()
    {
        return new SkillCost(0, null);
    }

    public static List<SkillCost>? Merge(List<SkillCost>? list1, List<SkillCost>? list2)
    {
        if (list1 is null)
        {
            return list2;
        }

        if (list2 is null)
        {
            return list1;
        }

        // Union removes duplicates by reference, because SkillCost does not override equality, so
        // one instance found in both lists is counted once.
        return list1.Union(list2)
            .Where(e => e.CreditCurrencyId is not null)
            .GroupBy(e => e.CreditCurrencyId)
            .Select(e => new SkillCost(e.Sum(c => c.Credits), e.Key))
            .ToList();
    }
}

public class CloudSkillResultData
{
    public string? ExternalId { get; set; }
    public int? ExternalCredits { get; set; }
}

public static class SkillCostExtensions
{
    public static SkillCost[] Consolidate(this IEnumerable<SkillCost> costs)
    {
        return costs
            .GroupBy(e => e.CreditCurrencyId)
            .Select(e => new SkillCost(e.Sum(c => c.Credits), e.Key))
            .ToArray();
    }
}
