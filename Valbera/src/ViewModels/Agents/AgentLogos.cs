namespace Valbera.ViewModels.Agents;

/// <summary>
/// The logo shown for each agent. The agents' own artwork is not in the repository, so every agent
/// gets the same blank placeholder tile.
/// </summary>
public static class AgentLogos
{
    private static readonly AgentLogo Placeholder = new("M0,0 H24 V24 H0 Z", "#00000000");

    public static AgentLogo For(string agentId) => Placeholder;
}
