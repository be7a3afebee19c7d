/*
 * Drives the skill picker screen. InitAsync loads skill categories for the given file types and
 * selects one, and CreateCommands wires the view model's commands. Choosing a skill navigates back
 * and then passes the skill's command to the callback. ShowCategory depends on the Categories list
 * that InitAsync fills, so it runs only after loading.
 */
using System.Reactive;
using Avalonia.Controls;
using Valbera.Core.Plugins;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Main.Matches;

public class MatchesController
{
    private readonly MatchesViewModel _viewModel;
    private readonly string[] _fileTypeIds;
    private readonly Action<string> _callback;
    private readonly AbstractPluginManager _pluginManager;
    private readonly IPlatformService _platformService;

    /// <summary>
    /// Resolves the plugin manager and the platform service from the Splat locator and passes them
    /// to the private constructor.
    /// </summary>
    public MatchesController(
        MatchesViewModel viewModel,
        string[] fileTypeIds,
        Action<string> callback)
        : this(viewModel, fileTypeIds, callback,
            Locator.Current.GetService<AbstractPluginManager>()!,
            Locator.Current.GetService<IPlatformService>()!)
    {
    }

    private MatchesController(
        MatchesViewModel viewModel,
        string[] fileTypeIds,
        Action<string> callback,
        AbstractPluginManager pluginManager,
        IPlatformService platformService)
    {
        _viewModel = viewModel;
        _fileTypeIds = fileTypeIds;
        _callback = callback;
        _pluginManager = pluginManager;
        _platformService = platformService;
    }

    /// <summary>
    /// Must run before the commands are used; the back command is the router's own NavigateBack
    /// command, not a wrapper around it.
    /// </summary>
    public void CreateCommands()
    {
        _viewModel.BackCommand = _viewModel.HostScreen.Router.NavigateBack;
        _viewModel.SuggestMissingSkillCommand = ReactiveCommand.Create<Unit>(_ => _platformService.OpenSuggestMissingSkill());
        _viewModel.GenerateSkillUsingAiCommand =
            ReactiveCommand.Create<Unit>(_ =>
                _platformService.OpenWebpage(Core.Properties.Resources.GenerateSkillsWithAi));
        _viewModel.SelectSkillCommand = ReactiveCommand.Create<string>(OnSelectSkill);
    }

    /// <summary>
    /// Navigates back before invoking the callback, so whatever the callback does happens on the
    /// previous screen, not on this picker. That screen listens again only once its view is
    /// loaded, so the callback waits for the navigation to settle.
    /// </summary>
    public void OnSelectSkill(string command)
    {
        _viewModel.HostScreen.Router.NavigateBack.Execute();
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _callback(command), Avalonia.Threading.DispatcherPriority.Background);
    }

    public async Task InitAsync(string? category)
    {
        // Categories are requested in English, and each skill copies its category's name so a
        // skill view model carries that name itself.
        var categories = await _pluginManager.GetCategoryListAsync(_fileTypeIds, "en");
        _viewModel.Categories = categories.Select(e => new CategoryViewModel
        {
            Category = e.Category,
            Skills = e.Skills.Select(f => new SkillViewModel
            {
                Category = e.Category,
                Command = f.Command,
                Description = f.Description,
                Label = f.Label
            }).ToList()
        }).ToList();
        
        // When no category is given, "Convert" is selected.
        ShowCategory(category ?? "Convert");
    }

    private void ShowCategory(string category)
    {
        // Both names are lowercased before comparing, so "convert" matches "Convert". An unknown
        // name, or an empty list, gives -1, and index 0 is selected instead.
        var index = _viewModel.Categories.FindIndex(e => e.Category.ToLower() == category.ToLower());
        _viewModel.SelectedSkillCategoryIndex = index > -1 ? index : 0;
    }
}
