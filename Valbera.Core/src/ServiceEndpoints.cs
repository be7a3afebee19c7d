using Valbera.Core.Properties;

namespace Valbera.Core;

/// <summary>
/// The services this host connects to.
///
/// The production constants at the top are what a released host uses by default; the settable
/// properties below them can point it somewhere else — tests, or someone running their own service.
/// </summary>
public static class ServiceEndpoints
{
    /// <summary>The production endpoints: the ones a shipped host connects to by default.</summary>
    public const string ProductionNugetUrl = "https://nuget.products.example/nuget";
    public const string ProductionCdnUrl = "https://cdn.products.example";
    public const string ProductionSearchUrl = "https://search.products.example";
    public const string ProductionReleaseUrl = "https://release.products.example";
    public const string ProductionApiUrl = "https://api.products.example";

    /// <summary>
    /// A plugin's archive travels through the CDN. The manifest names the hosts it may be
    /// served from — the current one, and two earlier ones — and for those three, what is
    /// actually connected to is <see cref="CdnUrl"/>'s origin, whichever one that is. Every
    /// other host passes through unchanged.
    /// </summary>
    public static Uri RewriteCdn(Uri uri)
        => uri == null
        || Array.IndexOf(CdnHosts, uri.Host.ToLowerInvariant()) < 0
            ? uri
            : new Uri(CdnUrl.TrimEnd('/') + uri.PathAndQuery);

    /// <summary>
    /// Whether any of them has been pointed somewhere else.
    /// </summary>
    public static bool IsOverridden =>
        !string.Equals(MetaUrl, Valbera.Core.Properties.Resources.MetaUrl, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(LicenseUrl, Valbera.Core.Properties.Resources.LicenseUrl, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(NugetUrl, ProductionNugetUrl, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(CdnUrl, ProductionCdnUrl, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(SearchUrl, ProductionSearchUrl, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(ReleaseUrl, ProductionReleaseUrl, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(ApiUrl, ProductionApiUrl, StringComparison.OrdinalIgnoreCase);

    public static string MetaUrl { get; set; } = Resources.MetaUrl;
    public static string LicenseUrl { get; set; } = Resources.LicenseUrl;
    /// <summary>
    /// These defaults repeat the production constants; changing one without the other makes
    /// IsOverridden report true on a default host.
    /// VALBERA_NUGET_URL, VALBERA_CDN_URL, VALBERA_SEARCH_URL, VALBERA_RELEASE_URL and VALBERA_API_URL point
    /// them elsewhere (the stand-ins on this machine).
    /// </summary>
    public static string NugetUrl { get; set; } = Environment.GetEnvironmentVariable("VALBERA_NUGET_URL") ?? "https://nuget.products.example/nuget";
    public static string CdnUrl { get; set; } = Environment.GetEnvironmentVariable("VALBERA_CDN_URL") ?? "https://cdn.products.example";
    public static string SearchUrl { get; set; } = Environment.GetEnvironmentVariable("VALBERA_SEARCH_URL") ?? "https://search.products.example";
    public static string ReleaseUrl { get; set; } = Environment.GetEnvironmentVariable("VALBERA_RELEASE_URL") ?? "https://release.products.example";
    /// <summary>The conversion service that runs cloud skills.</summary>
    public static string ApiUrl { get; set; } = Environment.GetEnvironmentVariable("VALBERA_API_URL") ?? ProductionApiUrl;

    // The hosts a plugin archive may name — the current host, and the two it was served from.
    private static readonly string[] CdnHosts = [
        "cdn.products.example",             // current
        "edge-cdn.sliplane.example",        // earlier
        "edge-cdn.azureedge.example",       // earlier
    ];
}
