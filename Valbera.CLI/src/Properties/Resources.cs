namespace Valbera.CLI.Properties;

/// <summary>
/// The command line's own resources. It has none yet: its texts are in the code, and the shared ones
/// (path template, service secrets) are Core's <c>Valbera.Core.Properties.Resources</c>.
/// </summary>
internal static class Resources
{
}
