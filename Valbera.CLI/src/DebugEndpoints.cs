using System.CommandLine;

namespace Valbera.CLI;

/// Names of the endpoint override options. No options are registered and nothing is forwarded.
public static class DebugEndpoints
{
    /// <summary>
    /// These are option names only; nothing in this class parses them.
    /// </summary>
    public const string MetaUrl = "--meta-url";

    public const string NugetUrl = "--nuget-url";

    public const string CdnUrl = "--cdn-url";

    public const string LicenseUrl = "--license-url";

    public const string GatewayUrl = "--gateway-url";

    public const string SearchUrl = "--search-url";

    public const string ReleaseUrl = "--release-url";

    /// <summary>
    /// This yields nothing, so no endpoint option is ever added to a command.
    /// </summary>
    public static IEnumerable<Option> Options()
    {
        yield break;
    }

    /// Arguments to hand on: none.
    public static IReadOnlyList<string> ForwardedArguments() => Array.Empty<string>();

    /// A no-op.
    public static bool Apply() => false;
}
