/*
 * Newtonsoft fills this recommendation response through the primary constructor, which holds a
 * total count, recommendation lists keyed by string with text and popularity, and per-category
 * counts.
 */
using System.Collections.Generic;

namespace Valbera.Core.Recommendations;

public class CommandRecommendations(
    int totalCount,
    Dictionary<string, List<CommandRecommendations.CommandRecommendation>> commands,
    Dictionary<string, int> categoryCount)
{
    public int TotalCount { get; } = totalCount;
    public Dictionary<string, List<CommandRecommendation>> Commands { get; } = commands;
    public Dictionary<string, int> CategoryCount { get; } = categoryCount;

    public class CommandRecommendation
    {
        public string Text { get; set; }
        public double Popularity { get; set; }
    }
}
