using System.Xml.Linq;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Plugins.Manifests.Commands;
using Valbera.Core.Recipes;

namespace Valbera.Core.Plugins;

/// <summary>
/// The skills that can carry out a recipe on some file types: the manifests of the plugins
/// involved, and the alternatives (skill and command match) in order of preference.
/// </summary>
public class Blueprint : IBlueprint
{
    private readonly Dictionary<string, AbstractSkillManifest> _manifests = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<BlueprintAlternative> _alternatives = new();

    public Blueprint(Recipe recipe, string[] fileTypeIds, string xmlBody = null)
    {
        Recipe = recipe;
        FileTypeIds = fileTypeIds ?? [];
        XmlBody = xmlBody;
        GetManifest = id => id != null && _manifests.TryGetValue(id, out var manifest) ? manifest : null;
    }

    public BuildManifestDelegate GetManifest { get; set; }

    public Recipe Recipe { get; }

    public string[] FileTypeIds { get; }

    /// <summary>
    /// The blueprint as it was read (from the meta service or a --blueprint file), for debugging.
    /// </summary>
    public string XmlBody { get; }

    public string Command => Recipe?.RecipeSequence.FirstOrDefault()?.Command;

    public string Subcommand => Recipe?.RecipeSequence.FirstOrDefault()?.Subcommand;

    public IReadOnlyCollection<AbstractSkillManifest> Manifests => _manifests.Values;

    public IReadOnlyList<BlueprintAlternative> Alternatives => _alternatives;

    public void AddManifest(AbstractSkillManifest manifest)
    {
        _manifests[manifest.FullId] = manifest;
    }

    public void AddAlternative(BlueprintAlternative alternative)
    {
        _alternatives.Add(alternative);
    }

    /// <summary>
    /// The alternatives whose skill runs on this machine, heaviest command first.
    /// </summary>
    public IEnumerable<BlueprintAlternative> GetPlatformAlternatives()
    {
        var current = PlatformHelper.Current;
        return _alternatives
            .Where(e => GetManifest(e.FullId) is { } manifest && PlatformHelper.Supports(manifest.GetPlatform(), current))
            .OrderByDescending(e => e.CommandMatch?.Weight ?? 0);
    }

    public bool CanHandleFileType(string fileTypeId)
    {
        return GetPlatformAlternatives().Any(e => GetManifest(e.FullId).AcceptsFileType(fileTypeId));
    }

    /// <summary>
    /// The id of the options skill among the alternatives, if there is one.
    /// </summary>
    public string GetOptionsSkillId()
    {
        return GetPlatformAlternatives().FirstOrDefault(e => GetManifest(e.FullId) is OptionsSkillManifest)?.FullId;
    }

    /// <summary>
    /// The alternative for a skill id, or else the first one whose command (and subcommand, when
    /// given) is the one asked for and whose skill accepts all the file types.
    /// </summary>
    public BlueprintAlternative FindAlternative(string[] fileTypeIds, string command, string subcommand, string skillId)
    {
        var alternatives = GetPlatformAlternatives().ToArray();
        if (skillId != null && alternatives.FirstOrDefault(e => e.FullId == skillId) is { } bySkill)
            return bySkill;

        return alternatives.FirstOrDefault(e =>
            string.Equals(e.CommandMatch?.Match, command?.Trim(), StringComparison.OrdinalIgnoreCase)
            && (subcommand == null || string.Equals(e.CommandMatch?.Subcommand, subcommand, StringComparison.OrdinalIgnoreCase))
            && (fileTypeIds ?? []).All(f => GetManifest(e.FullId).AcceptsFileType(f)));
    }

    /// <summary>
    /// The heaviest skill of the blueprint that answers to the command and accepts one of the
    /// file types ("*" accepts any).
    /// </summary>
    public string FindSkillId(string command, string[] fileTypeIds)
    {
        var normalized = command?.Trim().ToLower();
        return _manifests.Values
            .Select(e => (manifest: e, match: e.GetCommandMatch(normalized, null)))
            .Where(e => e.match != null && (fileTypeIds.Contains("*") || fileTypeIds.Any(e.manifest.AcceptsFileType)))
            .OrderByDescending(e => e.match.Weight)
            .Select(e => e.manifest.FullId)
            .FirstOrDefault();
    }
}

/// <summary>
/// One way to carry out a blueprint's recipe: the skill and the command match that chose it.
/// </summary>
public class BlueprintAlternative
{
    public BlueprintAlternative(string fullId, CommandMatch commandMatch, Platform platform = Platform.None)
    {
        FullId = fullId;
        CommandMatch = commandMatch;
        Platform = platform;
    }

    public string FullId { get; }

    public CommandMatch CommandMatch { get; }

    /// <summary>
    /// The platforms the skill runs on; None when it runs on every one.
    /// </summary>
    public Platform Platform { get; }

    internal static Platform PlatformOf(AbstractSkillManifest manifest)
        => manifest.GetPlatform() is var platform && platform == Platform.Any ? Platform.None : platform;

    public override string ToString() => FullId;
}

/// <summary>
/// Finds the first fallback of a skill that the blueprint knows and that runs on this machine.
/// </summary>
public static class BlueprintFallbacks
{
    public static string RunnableFallback(IBlueprint blueprint, string fallbackSkillIds, ICollection<string> visited)
    {
        // A fallback may list several skills, separated by ';' or ','.
        foreach (var skillId in fallbackSkillIds.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (visited.Contains(skillId))
                continue;

            var manifest = blueprint.GetManifest(skillId);
            if (manifest != null && PlatformHelper.Supports(manifest.GetPlatform(), PlatformHelper.Current))
                return skillId;

            // A skill that can't run here may fall back in its turn.
            if (manifest?.FallbackSkillId != null)
            {
                var next = RunnableFallback(blueprint, manifest.FallbackSkillId, visited.Append(skillId).ToHashSet());
                if (next != null)
                    return next;
            }
        }

        return null;
    }
}
