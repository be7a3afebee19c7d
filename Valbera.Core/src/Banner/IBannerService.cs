using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml.XPath;
using Valbera.Core.Plugins;
using Valbera.Core.Telemetry;
using Valbera.Integration;
using Valbera.Utils;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Retry;

namespace Valbera.Core.Banner;

/// <summary>
/// The area's name is what the banner service receives and what the shown-banner list stores, so
/// its string form depends on this exact spelling.
/// </summary>
public enum BannerArea
{
    CLIENT_START,
    CLIENT_RESULT,
    Home,
    Jobs,
    FirstRunAgents,
    PeriodicAgents
}

public interface IBannerService
{
    /// <summary>
    /// The nullable arguments are optional context; passing debugBannerId requests one specific
    /// banner.
    /// </summary>
    Task<Banner> GenerateAsync(Guid activationId, BannerArea area, string skillId, string fileTypeId, Guid? sessionId,
        bool? success, int? debugBannerId);

    /// <summary>
    /// Both calls refer to the view id of a banner already generated.
    /// </summary>
    Task ClickedAsync(Guid viewId);
    Task ConvertedAsync(Guid viewId);
}
