using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Splat;
using Valbera.Core;
using Valbera.Core.Plugins;
using Valbera.Integration;

namespace Valbera.Services;

/// <summary>A category of skills for the matches screen, and the skills in it.</summary>
public sealed record SkillCategory(string Category, IReadOnlyList<SkillCategoryItem> Skills);

public sealed record SkillCategoryItem(string Command, string Description, string Label);

public static class PluginManagerExtensions
{
    /// <summary>
    /// The skills for the given file types, by category, from the meta service's category list
    /// (<c>{ "Convert": [ { "command": "convert to jpg" } ] }</c>); Core's plugin manager keeps no
    /// category list of its own. Show's commands are no matches.
    /// </summary>
    public static async Task<IReadOnlyList<SkillCategory>> GetCategoryListAsync(this AbstractPluginManager pluginManager,
        string[] fileTypeIds, string language, CancellationToken ct = default)
    {
        var metaUrl = Locator.Current.GetService<ProgramArgs>()?.MetaUrl ?? ServiceEndpoints.MetaUrl;
        var http = Locator.Current.GetService<IHttpClientFactory>()!.CreateDefault();
        var json = await http.GetStringAsync(
            $"{metaUrl.TrimEnd('/')}/categories/v1/list?fileTypes={CloudPluginManager.FileTypesQuery(fileTypeIds)}&language={Uri.EscapeDataString(language)}", ct);
        using var document = JsonDocument.Parse(json);
        return document.RootElement.EnumerateObject()
            .Where(c => !string.Equals(c.Name, "Show", StringComparison.OrdinalIgnoreCase))
            .Select(c => new SkillCategory(c.Name, c.Value.EnumerateArray()
                .Select(e => e.GetProperty("command").GetString()!)
                .Select(command => new SkillCategoryItem(command, "", command))
                .ToList()))
            .ToList();
    }
}
