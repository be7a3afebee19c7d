using System;
using System.Linq;

namespace Valbera.Core.Agents;

/// <summary>
/// Tracks which agent-presence banner placements the user has seen, kept as a comma-separated list of
/// area names.
/// </summary>
public static class AgentBanners
{
    /// <summary>True if the given area (capitalised banner-area name) has already been shown.</summary>
    public static bool WasShown(string shown, string area)
        => (shown ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(area);

    /// <summary>Returns shown with the given area added (a no-op if already present).</summary>
    public static string Add(string shown, string area)
        => WasShown(shown, area) ? shown : (string.IsNullOrEmpty(shown) ? area : shown + "," + area);
}
