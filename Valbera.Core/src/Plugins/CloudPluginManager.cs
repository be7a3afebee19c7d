/*
 * Asks the meta service for the blueprint of one recipe and builds it locally. The query carries
 * each step's command, subcommand and skill id as parallel '|'-separated lists, plus the file
 * types and client details. Network failures and failing status codes become BlueprintException
 * types. A successful body is parsed as XML, and every Plugin element goes through AddPlugin
 * before the alternatives are picked from those manifests.
 */
using System.Net;
using System.Xml.Linq;
using Valbera.Core.Recipes;
using Valbera.Core.Search;
using Valbera.Integration;
using Valbera.Utils;

namespace Valbera.Core.Plugins;

/// <summary>
/// Skills from the meta service: it answers a recipe's commands on some file types with a
/// blueprint document (&lt;Blueprint&gt; holding the Plugin manifests involved), from which the
/// alternatives are picked here as the local manager picks them.
/// Route: GET {meta}/blueprints/v1/get?commands=..&amp;subcommands=..&amp;skillIds=..&amp;fileTypes=..
/// &amp;language=..&amp;activationId=..&amp;platform=..&amp;clientVersion=..&amp;forceCloud=..&amp;client=cli|gui
/// (lists separated by '|'); 404 when no skill knows a command.
/// </summary>
public class CloudPluginManager : AbstractPluginManager
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _metaUrl;

    public CloudPluginManager(Action<string, Exception> exceptionHandler, IHttpClientFactory httpClientFactory, string metaUrl) : base(exceptionHandler)
    {
        _httpClientFactory = httpClientFactory;
        // Trimmed so that a base ending in '/' does not give '//blueprints'.
        _metaUrl = metaUrl.TrimEnd('/');
    }

    public override AbstractSearchEngine SearchEngine => new CloudSearchEngine(_httpClientFactory);

    /// <summary>
    /// The file types as one query value: "png;jpg", escaped.
    /// </summary>
    public static string FileTypesQuery(string[] fileTypes)
    {
        return Uri.EscapeDataString(string.Join(";", fileTypes ?? []));
    }

    public override async Task<Blueprint> GetBlueprintAsync(Recipe recipe, string[] fileTypeIds, Guid? activationId, string language = "en",
        bool forceCloud = false, bool isCli = false, CancellationToken cancellationToken = default)
    {
        fileTypeIds ??= [];
        // Keeps one slot per step, with null as empty, so the three lists line up by position. For
        // example, subcommands null and "x" give "|x", sent as "%7Cx".
        string List(Func<RecipeStep, string> value) => Uri.EscapeDataString(string.Join("|", recipe.RecipeSequence.Select(e => value(e) ?? "")));

        // A null activationId renders as an empty value, and forceCloud is sent as "true" or
        // "false".
        var url = $"{_metaUrl}/blueprints/v1/get?commands={List(e => e.Command)}&subcommands={List(e => e.Subcommand)}&skillIds={List(e => e.SkillId)}" +
                  $"&fileTypes={FileTypesQuery(fileTypeIds)}&language={Uri.EscapeDataString(language ?? "en")}&activationId={activationId}" +
                  $"&platform={CoreUtils.GetPlatform()}&clientVersion={CoreUtils.GetApplicationVersion()}&forceCloud={forceCloud.ToString().ToLower()}&client={(isCli ? "cli" : "gui")}";

        HttpResponseMessage response;
        try
        {
            response = await _httpClientFactory.CreateDefault().GetAsync(url, cancellationToken);
        }
        catch (Exception e) when (NetworkErrors.IsTransientNetworkError(e, cancellationToken))
        {
            // Only errors that NetworkErrors counts as transient are wrapped; any other exception
            // propagates unchanged.
            throw new BlueprintException(recipe, fileTypeIds, BlueprintExceptionType.ServiceUnavailable, "Valbera's skill service did not answer.", e);
        }

        // Disposes the response on every path below, including the throws.
        using (response)
        {
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new BlueprintException(recipe, fileTypeIds, BlueprintExceptionType.InvalidCommand, $"No skill knows '{recipe.Command ?? recipe.Name}'.");
            // 5xx becomes ServiceUnavailable, which ReportOrTrack only counts. Any other failing
            // status, such as 400 or 403, becomes ServerError, which ReportOrTrack reports as an
            // error.
            if ((int)response.StatusCode >= 500)
                throw new BlueprintException(recipe, fileTypeIds, BlueprintExceptionType.ServiceUnavailable, $"Valbera's skill service answered {(int)response.StatusCode}.");
            if (!response.IsSuccessStatusCode)
                throw new BlueprintException(recipe, fileTypeIds, BlueprintExceptionType.ServerError, $"Valbera's skill service answered {(int)response.StatusCode}.");

            var xmlBody = await response.Content.ReadAsStringAsync(cancellationToken);
            XElement root;
            try
            {
                // A body that is not XML becomes InvalidBlueprint, which ReportOrTrack also
                // reports as an error.
                root = XElement.Parse(xmlBody);
            }
            catch (System.Xml.XmlException e)
            {
                throw new BlueprintException("The skill service sent a blueprint that is not XML.", BlueprintExceptionType.InvalidBlueprint, e);
            }

            var blueprint = new Blueprint(recipe, fileTypeIds, xmlBody);
            foreach (var xPlugin in root.Elements("Plugin"))
                AddPlugin(blueprint, xPlugin);

            // Must follow every AddPlugin call, because alternatives are looked up among the
            // manifests just added. It can still throw InvalidCommand when no manifest answers a
            // single-step command.
            AddAlternatives(blueprint, recipe, fileTypeIds);
            return blueprint;
        }
    }
}
