/*
 * Builds grouped command suggestions for the given file types by merging commands stored locally
 * as past interests with commands from the recommendations service. On its first use it may also
 * import the client's interests from the interests service into local storage and record that in
 * settings. Categories are ordered by GroupOrder. The first five get their own group, and any
 * remaining categories are merged into one Other group ranked by Popularity. Each command is then
 * turned into a SuggestionItem with a shortened label for some categories.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Avalonia.Controls;
using Valbera.Core;
using Valbera.Core.Recommendations;
using Valbera.Core.Settings;
using Valbera.Theme.Controls.SuggestionControl;
using Valbera.Core.Storage;
using Valbera.Utils;
using Valbera.Integration.Meta;
using Valbera.Integration.Utils;
using Splat;

namespace Valbera.ViewModels.Main.Search;

public class RecommendationsController
{
    private readonly ISubject<SearchController.CommandSearchRequest> _commandSubject;
    
    [Locate]
    private readonly ICommandRecommendationsService _recommendationsService;
    
    [Locate]
    private readonly ICommandInterestsService _interestsService;
    
    [Locate]
    private readonly ISettingsService _settingsService;

    [Locate]
    private readonly string _clientKey;

    private const int ConvertCount = 17;
    private const int OtherCount = 6;
    /// <summary>
    /// Groups - 1 (five) categories keep their own group, and the last slot is the merged Other
    /// group, so at most six groups are returned.
    /// </summary>
    private const int Groups = 6;


    /// <summary>
    /// A category's position here sets its sort order. Categories not listed sort after all listed
    /// ones and, because OrderBy is stable, keep the service's order.
    /// </summary>
    private static readonly string[] GroupOrder =
    [
        "Convert", "Transform", "Filters", "Merge",
        "Split", "Compress", "Export", "Extract",
        "Other", "Archive", "Organize"
    ];

    /// <summary>
    /// this() runs first and resolves services from the locator, then the client key it resolved is
    /// replaced by CoreUtils.ClientKey.Value.
    /// </summary>
    public RecommendationsController(ISubject<SearchController.CommandSearchRequest> commandSubject) : this()
    {
        _commandSubject = commandSubject;
        _clientKey = CoreUtils.ClientKey.Value;
    }

    public async Task<(List<SuggestionGroup> Items, int Total)> GetRecommendationsAsync(string[] fileTypeIds)
    {
        using var db = new StorageService();

        // Runs before the merge so that freshly imported interests are already in storage when
        // GetInternal reads them.
        await FetchExternalInterests(db);

        var query =
            new CommandRecommendationsService.CommandRecommendationsQuery(_clientKey, ConvertCount, OtherCount,
                fileTypeIds);
        var commandResult = await _recommendationsService.GetCommandRecommendations(query);

        // Each tuple holds the category, its merged commands, its GroupOrder index and its count
        // (0 when the service reports none).
        var groups = commandResult.Commands.Select(pair => (pair.Key,
            (IEnumerable<InternalDto>) GetInternal(pair.Value.Select(e =>
                new InternalDto {Command = e.Text, Popularity = e.Popularity}), pair.Key), Index: Array.IndexOf(GroupOrder, pair.Key),
            commandResult.CategoryCount.ContainsKey(pair.Key) ? commandResult.CategoryCount[pair.Key] : 0)).OrderBy(e => e.Index == -1 ? Int32.MaxValue : e.Index).ToList();

        var mainGroups = groups.Take(Groups - 1);
        var otherGroups = groups.Skip(Groups - 1).ToList();

        var all = mainGroups.Select(e => new SuggestionGroup
        {
            Category = e.Key,
            CategoryCount = e.Item4,
            Items = new ObservableCollection<SuggestionItem>(e.Item2.Select((c, i) => ToSuggestionItem(c, e.Key, i)).ToList())
        }).ToList();

        if (otherGroups.Any())
        {
            // Adds the Other group after the main groups. Its count is the sum of every folded
            // category's count, and its items are the six most popular commands across those
            // categories.
            all = all.Union([
                new SuggestionGroup
                {
                    Category = "Other",
                    CategoryCount = otherGroups.Sum(e => e.Item4),
                    Items = new ObservableCollection<SuggestionItem>(otherGroups
                        .SelectMany(e => e.Item2)
                        .OrderByDescending(e => e.Popularity)
                        .Take(OtherCount)
                        .Select((c, i) => ToSuggestionItem(c, "Other", i))
                        .ToList())
                }
            ]).ToList();
        }

        // GroupIndex is the group's final position, set after the Other group is added.
        for (var i = 0; i < all.Count; i++)
        {
            all[i].GroupIndex = i;
        }

        return (all.ToList(), all.Sum(e => e.CategoryCount));

        // Stored interests come before service recommendations, so GroupBy followed by First keeps
        // the stored entry, with its IsExternal flag, when both hold the same command text. For
        // example, a stored "convert to pdf" wins over a recommended one. The result is capped at
        // 17 for convert (case-insensitive) or 6 otherwise.
        IEnumerable<InternalDto> GetInternal(IEnumerable<InternalDto> recommendations, string category)
        {
            var max = category.ToLower() == "convert" ? ConvertCount : OtherCount;
            return db.CommandInterests.Get(fileTypeIds, category, max)
                .Select((e, _) => new InternalDto
                    {Command = e.Command, IsExternal = e.IsExternal, Popularity = e.LastInterest.Ticks})
                .Union(recommendations) // Has lowest priority
                .GroupBy(e => e.Command)
                .Select(e => e.First())
                .Take(max);
        }
    }

    private async Task FetchExternalInterests(StorageService db)
    {
        // An exception skips setting the flag, so the import is tried again on the next call.
        if (!_settingsService.Current.HasFetchedInterests)
        {
            try
            {
                var external =
                    await _interestsService.GetCommandInterests(new CommandInterestsQuery(_clientKey));
                foreach (var e in external.Interests)
                {
                    db.CommandInterests.Add(new [] {e.FileTypeId}, e.Text, e.Category, true);
                }

                _settingsService.Current.HasFetchedInterests = true;
                _settingsService.Save();
            }
            catch (Exception)
            {
                // Swallow
            }
        }
    }

    private static SuggestionItem ToSuggestionItem(InternalDto c, string category, int index)
    {
        var title = c.Command.ToTitleCase();
        string? toolTip = null;
        // Index 0, the group's first item, always keeps its full title-cased text. "convert to
        // pdf" loses its 11-character prefix and gets the label "PDF", with a tooltip from
        // FileTypes or null. These category checks are case-sensitive, unlike GetInternal.
        if (category == "Convert" && index > 0 && c.Command.StartsWith("convert to"))
        {
            var type = c.Command.Substring(11);
            toolTip = FileTypes.Get(type)?.Name;
            title = type.ToUpper();
        }
        
        if (category == "Organize" && index > 0 && c.Command.StartsWith("organize by"))
        {
            toolTip = c.Command;
            // Drops the 12-character "organize by " prefix, so "organize by date" becomes "Date".
            title = c.Command.Substring(12).ToTitleCase();
        }
        
        if (category == "Filters" && index > 0 && c.Command.EndsWith("filter"))
        {
            toolTip = c.Command;
            // Drops the trailing 7 characters " filter", so "blur filter" becomes "Blur".
            title = c.Command.Substring(0, c.Command.Length - 7).ToTitleCase();
        }
        
        return new SuggestionItem
        {
            Command = c.Command,
            Label = title,
            ToolTip = toolTip,
            IsExternal = c.IsExternal
        };
    }
    
    public RecommendationsController()
    {
        // In design mode nothing is resolved, and the service fields stay null.
        if (!Design.IsDesignMode)
        {
            _recommendationsService = Locator.Current.GetService<ICommandRecommendationsService>();
            _interestsService = Locator.Current.GetService<ICommandInterestsService>();
            _settingsService = Locator.Current.GetService<ISettingsService>();
            _clientKey = Locator.Current.GetService<string>();
        }
    }
    
    private class InternalDto
    {
        public string Command { get; init; } = null!;
        /// <summary>
        /// Holds either the service's popularity or, for stored interests, the LastInterest tick
        /// count.
        /// </summary>
        public double Popularity { get; init; }
        public bool IsExternal { get; set; }
    }
    
}
