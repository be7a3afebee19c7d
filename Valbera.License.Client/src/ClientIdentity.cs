/*
 * Describes the calling client, which LicenseService attaches to several requests through
 * WithIdentity.
 */
namespace Valbera.License.Client;

public sealed record ClientIdentity(string Surface, string Channel, string Agent, string AgentSource)
{
    public const string SurfaceGui = "gui";
    public const string SurfaceCli = "cli";
    public const string SurfaceMcp = "mcp";
}
