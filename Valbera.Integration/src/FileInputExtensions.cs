/*
 * Query helpers over FileInput collections: they pick the most common file type id, list the
 * distinct ids, resolve content paths, total consumption and walk DerivedFrom back to a root
 * input. GetConsumptionMeasurement queries every input concurrently through FileMetadataCache. It
 * keys each query by the input's original path and the skill id, so repeated calls for an
 * unchanged file reuse one stored task. It then merges the per-input results with Consolidate,
 * which throws if the inputs report different unit types.
 */
namespace Valbera.Integration;

public static class FileInputExtensions
{
    public static string GetPrimaryFileTypeId(this IEnumerable<FileInput> inputs)
    {
        var first = inputs
            .GroupBy(e => e.FileTypeId)
            .MaxBy(e => e.Count());

        // Empty input makes MaxBy return null, so the result is null; on a tie the first group
        // wins, so ids a, b, b, a give a.
        return first?.First().FileTypeId;
    }

    public static string[] FileTypeIds(this IEnumerable<FileInput> inputs)
    {
        return inputs.Select(e => e.FileTypeId).Distinct().OrderBy(f => f).ToArray();
    }

    public static string FileTypeIdsJoined(this IEnumerable<FileInput> inputs)
    {
        // The ids are deduplicated and sorted first, so x, y, x gives "x;y".
        return string.Join(';', inputs.FileTypeIds());
    }

    public static async Task<string[]> ContentPaths(this IEnumerable<FileInput> inputs)
    {
        var contentPathTasks = inputs.Select(e => e.GetContentPathAsync());
        // The paths resolve concurrently, and the result array keeps the input order.
        return await Task.WhenAll(contentPathTasks);
    }

    public static async Task<ConsumptionMeasurement> GetConsumptionMeasurement(
        this IEnumerable<FileInput> inputs,
        ParameterModel model,
        string skillId,
        Func<string, Task<AbstractSkill>> skillFactory,
        CancellationToken ct)
    {
        var consumption = await Task.WhenAll(inputs.Select(async input =>
        {
            return await Utils.FileMetadataCache.Get(input.OriginalPath, "GetConsumptionMeasurement")
                .GetAsync(skillId, async token =>
                {
                    // The skill is created only when the cache holds no task yet for this file and
                    // skill id.
                    var skill = await skillFactory.Invoke(skillId);
                    var result = await skill.GetConsumptionUnits(input, model, token);
                    return result;
                }, ct);
        }));

        return consumption.Consolidate();
    }

    public static FileInput GetDerivedFrom(this IEnumerable<FileInput> inputs)
    {
        var first = inputs.FirstOrDefault();
        if (first is null)
        {
            return first;
        }

        if (first.DerivedFrom is null)
        {
            return first;
        }

        // Follows only the first input at each level until it reaches one without DerivedFrom; an
        // empty collection returns null.
        return first.DerivedFrom.GetDerivedFrom();
    }
}
