/*
 * Ranks commands from locally registered skills against the search text without any network call.
 * A skill is kept only if its accept filters accept every requested file type. The matches
 * generated by its producers are then filtered by case-insensitive substring and deduplicated.
 * With several file types, matches for the first type's own extension are dropped. The rest are
 * sorted and capped at fifteen.
 */
using System.Threading;
using Valbera.Core.Plugins.Manifests;
using Valbera.Core.Plugins.Manifests.AcceptFilters;
using Valbera.Core.Plugins.Manifests.Commands;
using Valbera.Integration.Meta;
using System.Collections.Generic;

namespace Valbera.Core.Search;

public class LocalSearchEngine : AbstractSearchEngine
{
	private readonly Dictionary<string, AbstractSkillManifest> _skills;

	public LocalSearchEngine(Dictionary<string, AbstractSkillManifest> skills)
	{
		_skills = skills;
	}

	/// <summary>
	/// Queries shorter than two characters must match at the start of the text. Among matches with
	/// identical text, the highest weight wins. Then, per skill and options string, the earliest
	/// match position survives: for the query "ren", "Rename" at index 0 beats "Batch rename" at
	/// index 6. Null Options give a null key, so all option-less matches of one skill collapse into
	/// one.
	/// </summary>
	internal override Task<SearchResults> _Search(string searchString, string[] fileTypesOrdered, CancellationToken ct)
	{
		// see if there are any filters or words in our search results
		var matches = _skills.Where(e => fileTypesOrdered.All(f => e.Value.Accepts.Any(g => g.Accepts(f)))).ToArray()
										.SelectMany(e => e.Value.CommandMatchProducers.SelectMany(f => f.Generate()));

		var fileTypes = FileTypes.List.Value;

		// this is now really naive, but it works for now :)
		var rankedCommandMatches = matches.Where(f => f.Match.IndexOf(searchString, StringComparison.InvariantCultureIgnoreCase) >= 0)
										  .Select(f => new{ SkillId = f.SkillId, CommandMatch = f, IndexOfMatch = f.Match.IndexOf(searchString, StringComparison.InvariantCultureIgnoreCase) })
										  .Where(e => searchString.Length >= 2 || e.IndexOfMatch == 0)
										  .GroupBy(e => e.CommandMatch.Match)
										  .Select(e => new{ e.Key, First = e.OrderByDescending(f => f.CommandMatch.Weight).First()})
										  .GroupBy(e => new { e.First.SkillId, Options = e.First.CommandMatch.Options?.OrderBy(f => f.Key).Select(f => f.Key + ":" + f.Value?.ToString()).Aggregate((a, b) => a + ";" + b) })
										  .Select(e => new { First = e.OrderBy(f => f.First.IndexOfMatch).First() })
										  .Select(e => new {commandMatch = e.First.First.CommandMatch, matchString = searchString, indexOfMatch = e.First.First.IndexOfMatch, skillId=e.First.First.SkillId});

		// With more than one file type requested, matches whose Extension option equals the first
		// requested type are removed.
		if(fileTypesOrdered.Length > 1)
		{
			rankedCommandMatches = rankedCommandMatches.Where(e => !(e.commandMatch.Options is not null
			                                                        && e.commandMatch.Options.ContainsKey("Extension")
			                                                        && (string)e.commandMatch.Options["Extension"] == fileTypesOrdered[0]));
		}

		// Sorts by earliest match position, then higher command weight, then the weight of the
		// registered file type named by the Extension option (0 when it is absent or unknown).
		var cappedResults = rankedCommandMatches
							.OrderBy(e => e.indexOfMatch)
							.ThenByDescending(e => e.commandMatch.Weight)
							.ThenByDescending(e => e.commandMatch.Options is not null
							                       && e.commandMatch.Options.ContainsKey("Extension")
							                       && fileTypes.ContainsKey(e.commandMatch.Options["Extension"].ToString())
								? fileTypes[e.commandMatch.Options["Extension"].ToString()].Weight
								: 0)
							.Select(e => new SearchResult(){DisplayString = e.commandMatch.Match, HighlightString = e.matchString })
							.Take(15);

		return Task.FromResult(new SearchResults(cappedResults.ToArray(), searchString));
	}
}
