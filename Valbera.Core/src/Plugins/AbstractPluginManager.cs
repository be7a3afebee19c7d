using System.Xml.Linq;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Plugins.Manifests.Commands;
using Valbera.Core.Recipes;
using Valbera.Core.Search;
using Valbera.Core.Utils;

namespace Valbera.Core.Plugins;

/// <summary>
/// Finds the skills for a recipe on some file types and hands them out as a blueprint. The
/// manifests come from plugin manifest documents:
/// &lt;Plugin Id="..." Version="..." Weight Category RequireClientVersion Platform IsPriced&gt; with
/// AssemblySkill, CloudSkill, SequenceSkill, OptionsSkill (and Macro, Resources, Include) inside;
/// a blueprint document is &lt;Blueprint&gt; holding such Plugin elements.
/// </summary>
public abstract class AbstractPluginManager
{
    /// <summary>
    /// The plugin of the sequence manifest built for a recipe of several steps.
    /// </summary>
    public const string RecipePluginId = "Recipe";

    protected AbstractPluginManager(Action<string, Exception> exceptionHandler)
    {
        ExceptionHandler = exceptionHandler;
    }

    /// <summary>
    /// Told about a plugin that fails to load; the others still load.
    /// </summary>
    protected Action<string, Exception> ExceptionHandler { get; }

    public abstract AbstractSearchEngine SearchEngine { get; }

    public virtual Task InitAsync()
    {
        return Task.CompletedTask;
    }

    public abstract Task<Blueprint> GetBlueprintAsync(Recipe recipe, string[] fileTypeIds, Guid? activationId, string language = "en",
        bool forceCloud = false, bool isCli = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds the manifests of a plugin document into the blueprint. A skill that fails to load
    /// goes to the exception handler and is left out.
    /// </summary>
    protected void AddPlugin(Blueprint blueprint, XElement xPlugin, string version = null, IManifestIncludeResolver includeResolver = null)
    {
        xPlugin = new XElement(xPlugin);
        var pluginId = xPlugin.Attribute("Id")?.Value ?? throw new BlueprintException("A plugin without an Id.", BlueprintExceptionType.InvalidBlueprint);
        version = xPlugin.Attribute("Version")?.Value ?? version ?? "*";
        var weight = ManifestUtils.ParseWeight(xPlugin.Attribute("Weight")?.Value);
        var category = xPlugin.Attribute("Category")?.Value;
        var requireClientVersion = xPlugin.Attribute("RequireClientVersion")?.Value;
        var platform = PlatformConverter.Convert(xPlugin.Attribute("Platform")?.Value);
        var isPriced = bool.TryParse(xPlugin.Attribute("IsPriced")?.Value, out var priced) && priced;

        ManifestUtils.Prepare(xPlugin, manifestIncludeResolver: includeResolver);

        foreach (var xSkill in xPlugin.Elements())
        {
            try
            {
                AbstractSkillManifest manifest = xSkill.Name.LocalName switch
                {
                    "AssemblySkill" => new AssemblySkillManifest(xSkill, pluginId, version, weight, category, requireClientVersion, platform, isPriced, blueprint),
                    "CloudSkill" => new CloudSkillManifest(xSkill, pluginId, version, weight, category, requireClientVersion, isPriced, blueprint),
                    "SequenceSkill" => new SequenceSkillManifest(xSkill, pluginId, version, weight, category, requireClientVersion, platform, isPriced, blueprint),
                    "OptionsSkill" => new OptionsSkillManifest(xSkill, pluginId, version, weight, category, requireClientVersion, platform, isPriced, blueprint),
                    _ => null
                };

                if (manifest != null)
                    blueprint.AddManifest(manifest);
            }
            catch (Exception e)
            {
                ExceptionHandler?.Invoke($"{pluginId}.{xSkill.Attribute("Id")?.Value}", e);
            }
        }
    }

    /// <summary>
    /// Picks the alternatives from the blueprint's manifests. One step: the skill the step names,
    /// or every skill that answers to the step's command (and subcommand; "*" or none takes any)
    /// and accepts all the file types, heaviest first. An empty list means a skill answers but
    /// takes none of these files; a command no skill answers to is an InvalidCommand. Several
    /// steps: one sequence manifest of plugin "Recipe" made of the steps.
    /// </summary>
    protected static void AddAlternatives(Blueprint blueprint, Recipe recipe, string[] fileTypeIds)
    {
        var steps = recipe.RecipeSequence;
        if (steps.Count == 0)
            throw new BlueprintException(recipe, fileTypeIds, BlueprintExceptionType.InvalidCommand, "The recipe has no steps.");

        if (steps.Count > 1)
        {
            AddRecipeSequence(blueprint, recipe, fileTypeIds);
            return;
        }

        var step = steps[0];
        if (step.SkillId != null && blueprint.GetManifest(step.SkillId) is { } named)
        {
            blueprint.AddAlternative(new BlueprintAlternative(named.FullId,
                named.GetPresentationMatch(null) ?? CommandMatch.FromStep(step), BlueprintAlternative.PlatformOf(named)));
            return;
        }

        var matches = Matches(blueprint, step.Command, step.Subcommand, fileTypeIds).ToArray();
        if (matches.Length == 0)
            throw new BlueprintException(recipe, fileTypeIds, BlueprintExceptionType.InvalidCommand, $"No skill knows '{step.Command}'.");

        foreach (var (manifest, match) in matches
                     .Where(e => fileTypeIds.All(e.manifest.AcceptsFileType))
                     .OrderByDescending(e => e.match.Weight))
        {
            blueprint.AddAlternative(new BlueprintAlternative(manifest.FullId, match, BlueprintAlternative.PlatformOf(manifest)));
        }
    }

    private static IEnumerable<(AbstractSkillManifest manifest, CommandMatch match)> Matches(Blueprint blueprint, string command, string subcommand, string[] fileTypeIds)
    {
        if (string.IsNullOrWhiteSpace(command))
            yield break;

        // "png to jpg" and "convert from png to jpg" are read as "convert to jpg".
        var normalized = ConvertCommandMatcher.NormalizeCommand(fileTypeIds.FirstOrDefault() ?? "", command)?.Trim().ToLower();
        foreach (var manifest in blueprint.Manifests.Where(e => e.PluginId != RecipePluginId))
        {
            var match = manifest.GetCommandMatch(normalized, null) ?? manifest.GetCommandMatch(command.Trim().ToLower(), null);
            if (match != null && (string.IsNullOrEmpty(subcommand) || subcommand == "*" || string.Equals(match.Subcommand, subcommand, StringComparison.OrdinalIgnoreCase)))
                yield return (manifest, match);
        }
    }

    private static void AddRecipeSequence(Blueprint blueprint, Recipe recipe, string[] fileTypeIds)
    {
        var first = recipe.RecipeSequence[0];
        // The sequence takes the files its first step takes.
        var accepted = fileTypeIds.Where(f => first.SkillId != null
            ? blueprint.GetManifest(first.SkillId)?.AcceptsFileType(f) == true
            : blueprint.FindSkillId(first.Command, [f]) != null).ToArray();

        var xSequence = new XElement("SequenceSkill",
            new XAttribute("Id", "Sequence"),
            new XAttribute("Category", "Recipe"),
            new XElement("Accepts", new XElement("FileType", string.Join(";", accepted))),
            new XElement("Commands", new XElement("Command", (recipe.Name ?? "recipe").ToLower())),
            new XElement("Sequence", recipe.RecipeSequence.Select(step => new XElement("Command",
                step.SkillId == null ? null : new XAttribute("SkillId", step.SkillId),
                step.Subcommand == null ? null : new XAttribute("Subcommand", step.Subcommand),
                step.Command ?? ""))));

        var manifest = new SequenceSkillManifest(xSequence, RecipePluginId, "*", 0, "Recipe", null, Platform.Any, false, blueprint);
        blueprint.AddManifest(manifest);
        blueprint.AddAlternative(new BlueprintAlternative(manifest.FullId, manifest.GetPresentationMatch(null)));
    }
}
