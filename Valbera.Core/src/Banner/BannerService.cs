using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Valbera.Core.Agents;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.Utils;

namespace Valbera.Core.Banner;

public class BannerService : IBannerService
{
    readonly string _serviceUrl;
    readonly IHttpClientFactory _httpClientFactory;
    readonly Func<Task<AgentPresence>> _agents;
    readonly Func<string, bool> _agentBannerShown;

    public BannerService(string serviceUrl, IHttpClientFactory httpClientFactory,
        Func<Task<AgentPresence>> agents = null, Func<string, bool> agentBannerShown = null)
    {
        // All endpoints hang off the versioned base, e.g. a service URL plus banners/v1 then
        // /generate.
        _serviceUrl = StringUtils.CombineUri(serviceUrl, "banners/v1");
        _httpClientFactory = httpClientFactory;
        _agents = agents;
        _agentBannerShown = agentBannerShown;
    }

    /// <summary>
    /// Returns null when the service answers with anything but 200, or with an HTML page instead of
    /// banner data.
    /// </summary>
    public async Task<Banner> GenerateAsync(Guid activationId, BannerArea area, string skillId, string fileTypeId, Guid? sessionId, bool? success, int? debugBannerId)
    {
        string clientVersion = CoreUtils.GetApplicationVersion().ToString();
        string platform = CoreUtils.GetPlatform();

        // Parsing an empty string gives a collection whose ToString URL-encodes the values, so it
        // serves as a query builder.
        NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
        query["activationId"] = activationId.ToString();
        query["area"] = area.ToString();
        query["clientVersion"] = clientVersion;
        query["platform"] = platform;
        // Optional context is only added when present, so absent values never appear as empty
        // parameters.
        if (!string.IsNullOrEmpty(skillId)) { query["skillId"] = skillId; }
        if (!string.IsNullOrEmpty(fileTypeId)) { query["fileTypeId"] = fileTypeId; }
        if (sessionId.HasValue) { query["sessionId"] = sessionId.Value.ToString(); }
        // Sent as bool.ToString, so the service receives True or False.
        if (success.HasValue) { query["success"] = success.Value.ToString(); }

        // Must run before the URI is built, since it may add agent parameters to the query.
        await AddAgentsAsync(query, area);

        // Note: debugBannerId is not passed on as a query parameter.

        string uri = $"{_serviceUrl}/generate?{query}";

        HttpResponseMessage response = await _httpClientFactory.CreateDefault().GetAsync(uri);
        // Any non-OK status, including 404 for no banner, means nothing is shown.
        if (response.StatusCode != HttpStatusCode.OK) { return null; }

        string content = await response.Content.ReadAsStringAsync();
        // A reverse proxy that can't reach the banner service may return a 200 HTML page
        // rather than the 404 used for "no banner". Treat that as "no banner", not a parse error.
        if (NetworkErrors.IsHtmlPage(response.Content.Headers.ContentType?.MediaType, content)) { return null; }

        return BannerParser.Parse(content);
    }

    /// <summary>
    /// Add the detected-agent context (<c>agents</c>, and <c>agentsIntegrated</c> when any are already
    /// integrated) to the banner query, but only when this is an agent-presence prompt (Agents area, on the
    /// first-run or a periodic re-prompt) and its placement hasn't already been shown. Detection failures never
    /// block the banner.
    /// </summary>
    internal async Task AddAgentsAsync(NameValueCollection query, BannerArea area)
    {
        // Agent context is only sent for the two agent areas and only when a detector was
        // supplied.
        bool agentArea = _agents != null && (area == BannerArea.FirstRunAgents || area == BannerArea.PeriodicAgents);
        if (!agentArea) { return; }
        // The shown check is keyed by the area's enum name, matching the capitalised names
        // AgentBanners stores.
        if (_agentBannerShown?.Invoke(area.ToString()) == true) { return; }

        AgentPresence presence;
        // Any detection failure just omits agent context so the banner request still goes ahead.
        try { presence = await _agents(); }
        catch (Exception) { return; }

        // No detected agents means no agent parameters at all, not an empty list.
        if (presence == null || presence.Found.Count == 0) { return; }

        query["agents"] = AgentPresence.FormatList(presence.Found);
        if (presence.Integrated.Count > 0)
        {
            query["agentsIntegrated"] = AgentPresence.FormatList(presence.Integrated);
        }
    }

    public async Task ConvertedAsync(Guid viewId)
    {
        string uri = $"{_serviceUrl}/converted?viewId={viewId}";
        // Reports a conversion for the view; the body is empty because the view id travels in the
        // query.
        await _httpClientFactory.CreateDefault().PutAsync(uri, null);
    }

    public async Task ClickedAsync(Guid viewId)
    {
        string uri = $"{_serviceUrl}/clicked?viewId={viewId}";
        await _httpClientFactory.CreateDefault().PutAsync(uri, null);
    }
}
