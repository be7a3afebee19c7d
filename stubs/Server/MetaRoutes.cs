// Stand-in for the meta service (skills for files, describe, categories, blueprints, recipe parse,
// recommendations, interests, ratings, banners) and the search service; it is not the real service.
// It answers from the plugin manifests in the manifests folder (one <Plugin> document per .xml file,
// as Core's plugin managers read them), read with Core's own manifest classes at each request; its banners
// from the banners folder and its interests from interests.json, both next to the server's assembly.
using System.Xml.Linq;
using Valbera.Core;
using Valbera.Core.Agents;
using Valbera.Core.Plugins;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Recipes;
using Valbera.Core.Search;
using Valbera.Core.Utils;

namespace StandInServer;

public static class MetaRoutes
{
    /// <summary>The folder next to the server's assembly that the build copies the manifests to.</summary>
    public static string DefaultManifestFolder => Path.Combine(AppContext.BaseDirectory, "manifests");

    public static void MapMetaRoutes(this IEndpointRouteBuilder app, string manifestFolder)
    {
        var plugins = new ManifestFolder(manifestFolder);

        // The commands the skills offer when every one of the file types is given to them.
        app.MapGet("skills/v1/for-files", (string? fileTypes) =>
        {
            var types = Split(fileTypes, ';');
            var commands = Offered(plugins.Load(), types)
                .GroupBy(e => (e.Match.Match, e.Match.Subcommand))
                .Select(g => new SkillCommand
                {
                    Command = g.Key.Match,
                    Subcommand = g.Key.Subcommand,
                    Kind = g.First().Match.Category?.ToLowerInvariant(),
                    ToFileType = g.First().Match.ToFileType,
                    Local = g.Any(e => !e.Manifest.GetIsCloudSkill()),
                    Cloud = g.Any(e => e.Manifest.GetIsCloudSkill()),
                    Platforms = g.Where(e => !e.Manifest.GetIsCloudSkill()).SelectMany(e => SkillCatalog.PlatformsOf(e.Manifest.GetPlatform())).Distinct().ToArray(),
                })
                .OrderBy(c => c.Kind == "convert" ? 1 : 0).ThenBy(c => c.Command, StringComparer.Ordinal)
                .ToArray();
            return Results.Json(new SkillsForFiles { FileTypes = types, Commands = commands });
        });

        // The skill a command runs on the file types, with its parameters; 404 NoSkill when none.
        app.MapGet("skills/v1/describe", async (string? command, string? subcommand, string? fileTypes, string? language) =>
        {
            var recipe = new Recipe { Name = command, Sequence = [new RecipeStep { Command = command, Subcommand = subcommand ?? "*" }] };
            try
            {
                var description = SkillCatalog.FromBlueprint(await plugins.GetBlueprintAsync(recipe, Split(fileTypes, ';'), null, language ?? "en"), command ?? "");
                if (description is not null)
                {
                    description.Source = null;
                    return Results.Json(description);
                }
            }
            catch (BlueprintException e) when (e.Type == BlueprintExceptionType.InvalidCommand) { }
            return Results.Json(new { error = new { code = "NoSkill", message = $"No skill answers to '{command}' on these files." } }, statusCode: StatusCodes.Status404NotFound);
        });

        // The commands for the file types grouped by category: { "Convert": [ { "command": "convert to jpg" } ] }.
        app.MapGet("categories/v1/list", (string? fileTypes) =>
            Results.Json(Offered(plugins.Load(), Split(fileTypes, ';'))
                .GroupBy(e => e.Match.Category ?? "Other")
                .ToDictionary(g => g.Key, g => g
                    .Select(e => e.Match.Subcommand is null ? e.Match.Match : e.Match.Match + ":" + e.Match.Subcommand)
                    .Distinct()
                    .Select(c => new { command = c })
                    .ToArray())));

        // The plugin documents a recipe's commands (or named skills) involve, as a <Blueprint>; 404 when
        // no skill knows one of the commands.
        app.MapGet("blueprints/v1/get", (string? commands, string? subcommands, string? skillIds, string? fileTypes) =>
        {
            var commandList = Split(commands, '|', keepEmpty: true);
            var skillIdList = Split(skillIds, '|', keepEmpty: true);
            var types = Split(fileTypes, ';');
            var blueprint = plugins.Load();
            var involved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < commandList.Length; i++)
            {
                var skillId = i < skillIdList.Length && skillIdList[i].Length > 0 ? skillIdList[i] : null;
                var found = skillId is not null && blueprint.GetManifest(skillId) is { } named
                    ? [named]
                    : Answering(blueprint, commandList[i], types).ToArray();
                if (found.Length == 0)
                    return Results.NotFound($"No skill knows '{commandList[i]}'.");
                involved.UnionWith(found.Select(m => m.PluginId));
            }
            var xml = new XElement("Blueprint", plugins.Documents().Where(p => involved.Contains((string?)p.Attribute("Id") ?? "")));
            return Results.Text(xml.ToString(), "application/xml");
        });

        // A prompt read as one command that a skill accepting the file types answers to.
        app.MapGet("recipe/v1/parse", (string? prompt, string? fileTypeIds) =>
        {
            var types = Split(fileTypeIds, ';');
            var logId = Guid.NewGuid().ToString("N");
            var command = (prompt ?? "").Trim().ToLowerInvariant();
            var manifest = Answering(plugins.Load(), command, types).FirstOrDefault(m => types.All(m.AcceptsFileType));
            var match = manifest?.GetCommandMatch(Normalize(command, types), null) ?? manifest?.GetCommandMatch(command, null);
            XElement answer = match is null
                ? new XElement("Error", new XAttribute("Type", "UnrecognizedCommand"), new XAttribute("Prompt", prompt ?? ""), $"No skill for these files answers to '{prompt}'.")
                : XElement.Parse(new Recipe
                {
                    Name = prompt,
                    Version = "1",
                    Sequence = [new RecipeStep { Command = match.Match, Subcommand = match.Subcommand, Parameters = match.Options ?? [] }]
                }.SaveAsXml());
            return Results.Text(new XElement("Response", new XElement("LogId", logId), answer).ToString(), "application/xml");
        });

        // Up to 'converters' conversions and 'others' other commands for the file types (',' separated), heaviest first.
        app.MapGet("recommendations/v2", (string? fileTypes, int converters, int others) =>
        {
            var offered = Offered(plugins.Load(), Split(fileTypes, ',').Where(t => t != "*").ToArray())
                .GroupBy(e => e.Match.Match).Select(g => g.MaxBy(e => e.Match.Weight)).ToList();
            var commands = offered
                .GroupBy(e => e.Match.Category ?? "Other")
                .ToDictionary(g => g.Key, g => g.OrderByDescending(e => e.Match.Weight)
                    .Take(string.Equals(g.Key, "Convert", StringComparison.OrdinalIgnoreCase) ? converters : others)
                    .Select(e => new { text = e.Match.Match, popularity = (double)e.Match.Weight })
                    .ToList());
            return Results.Json(new { totalCount = offered.Count, commands, categoryCount = offered.GroupBy(e => e.Match.Category ?? "Other").ToDictionary(g => g.Key, g => g.Count()) });
        });

        // The stand-in keeps no history of what a client ran: every client key gets the interests of interests.json.
        app.MapGet("interests/v1", () => Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "interests.json")), "application/json"));

        // A rating is taken and not kept.
        app.MapPost("ratings/v1", () => Results.NoContent());

        // The first banner of the banners folder (one per .xml file) for the area, and for the file type or skill
        // where the banner names one (its Area, FileType and Skill attributes); 204 when none is.
        // The shown/clicked reports are taken and not kept.
        app.MapGet("banners/v1/generate", (string? area, string? fileTypeId, string? skillId) =>
            Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "banners"), "*.xml").Order(StringComparer.Ordinal).Select(f => XElement.Load(f))
                .FirstOrDefault(b => (string?)b.Attribute("Area") == area && ((string?)b.Attribute("FileType") ?? fileTypeId) == fileTypeId && ((string?)b.Attribute("Skill") ?? skillId) == skillId)
                is { } banner ? Results.Text(banner.ToString(), "application/xml") : Results.NoContent());
        app.MapPut("banners/v1/clicked", () => Results.NoContent());
        app.MapPut("banners/v1/converted", () => Results.NoContent());
    }

    /// <summary>The search service (on SearchUrl): Core's own search over the manifests' commands; a blank text matches none.</summary>
    public static void MapSearchRoutes(this IEndpointRouteBuilder app, string manifestFolder)
    {
        var plugins = new ManifestFolder(manifestFolder);
        app.MapGet("v1/commands/search", async (string? fileTypes, string? searchText, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(searchText))
                return Results.Json(new { results = Array.Empty<object>() });
            var skills = plugins.Load().Manifests.ToDictionary(m => m.FullId, m => m);
            var results = await new LocalSearchEngine(skills).GetSearchResults(searchText ?? "", Split(fileTypes, ';'), ct);
            return Results.Json(new { results = (results.Items ?? []).Select(r => new { command = r.DisplayString }) });
        });
    }

    // Each command of each skill (Show's left out) that takes every one of the file types.
    private static IEnumerable<(AbstractSkillManifest Manifest, Valbera.Core.Plugins.Manifests.Commands.CommandMatch Match)> Offered(Blueprint blueprint, string[] types)
        => blueprint.Manifests
            .Where(m => types.Length > 0 && !string.Equals(m.Category, "Show", StringComparison.OrdinalIgnoreCase) && types.All(m.AcceptsFileType))
            .SelectMany(m => m.CommandMatchProducers.SelectMany(p => p.Generate()).Select(c => (m, c)));

    // The skills answering to a command, read as Core reads it ("png to jpg" is "convert to jpg").
    private static IEnumerable<AbstractSkillManifest> Answering(Blueprint blueprint, string command, string[] types)
    {
        var raw = (command ?? "").Trim().ToLowerInvariant();
        var normalized = Normalize(raw, types);
        return raw.Length == 0 ? [] : blueprint.Manifests.Where(m => m.GetCommandMatch(normalized, null) != null || m.GetCommandMatch(raw, null) != null);
    }

    private static string Normalize(string command, string[] types)
        => ConvertCommandMatcher.NormalizeCommand(types.FirstOrDefault() ?? "", command)?.Trim().ToLowerInvariant() ?? command;

    private static string[] Split(string? list, char separator, bool keepEmpty = false)
        => (list ?? "").Split(separator, keepEmpty ? StringSplitOptions.TrimEntries : StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => keepEmpty ? t : t.TrimStart('.').ToLowerInvariant()).ToArray();

    /// <summary>The plugin documents of the folder, built into one blueprint with Core's plugin manager.</summary>
    private sealed class ManifestFolder(string folder) : AbstractPluginManager((id, e) => Console.Error.WriteLine($"Manifest {id}: {e.Message}"))
    {
        public override AbstractSearchEngine SearchEngine => new LocalSearchEngine(Load().Manifests.ToDictionary(m => m.FullId, m => m));

        public IEnumerable<XElement> Documents() => Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.xml").Order(StringComparer.Ordinal).Select(f => XElement.Load(f))
            : [];

        public Blueprint Load(Recipe? recipe = null, string[]? fileTypeIds = null)
        {
            var blueprint = new Blueprint(recipe, fileTypeIds ?? []);
            foreach (var plugin in Documents())
                AddPlugin(blueprint, plugin);
            return blueprint;
        }

        public override Task<Blueprint> GetBlueprintAsync(Recipe recipe, string[] fileTypeIds, Guid? activationId, string language = "en",
            bool forceCloud = false, bool isCli = false, CancellationToken cancellationToken = default)
        {
            var blueprint = Load(recipe, fileTypeIds);
            AddAlternatives(blueprint, recipe, fileTypeIds ?? []);
            return Task.FromResult(blueprint);
        }
    }
}
