using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valbera.Core.Plugins;

namespace Valbera.Services;

/// <summary>A category of skills for the matches screen, and the skills in it.</summary>
public sealed record SkillCategory(string Category, IReadOnlyList<SkillCategoryItem> Skills);

public sealed record SkillCategoryItem(string Command, string Description, string Label);

public static class PluginManagerExtensions
{
    /// <summary>
    /// The skills for the given file types, by category. Core's plugin manager keeps no category
    /// list, so the skills its search engine finds for the file types (an empty search) make up one
    /// category, "Convert", the one the matches screen opens on.
    /// </summary>
    public static async Task<IReadOnlyList<SkillCategory>> GetCategoryListAsync(this AbstractPluginManager pluginManager,
        string[] fileTypeIds, string language, CancellationToken ct = default)
    {
        var results = await pluginManager.SearchEngine.GetSearchResults("", fileTypeIds, ct);
        var skills = (results?.Items ?? [])
            .Select(e => new SkillCategoryItem(e.DisplayString, e.HighlightString ?? "", e.DisplayString))
            .ToList();
        return skills.Count == 0 ? [] : [new SkillCategory("Convert", skills)];
    }
}
