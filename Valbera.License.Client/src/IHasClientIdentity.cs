namespace Valbera.License.Client;

/// <summary>
/// Optional capability implemented by license service clients that accept Surface / Channel / Agent /
/// AgentSource identity. Lets a host (e.g. a CLI or MCP server) supply these identity fields without
/// coupling to the concrete client type.
/// </summary>
public interface IHasClientIdentity
{
    /// <summary>
    /// All four members are read-write, so a host can set them after the client is constructed.
    /// </summary>
    string Surface { get; set; }
    string Channel { get; set; }
    string Agent { get; set; }
    string AgentSource { get; set; }
}
