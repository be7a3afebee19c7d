using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using ReactiveUI;
using Splat;
using StandInServer;
using Valbera.Core;
using Valbera.Core.Recommendations;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Main.Matches;
using Valbera.ViewModels.Main.RecipeEditor;
using Valbera.ViewModels.Main.Search;
using Valbera.ViewModels.Main.Start;
using Valbera.Views.Main;

namespace Valbera.Tests;

/// <summary>
/// From two input files of different types, through the search screen, to the matches and a
/// picked skill, as the main window joins them, against the meta and search stand-ins on loopback.
/// </summary>
public class MatchesFlowTests
{
    [AvaloniaFact]
    public async Task Two_files_lead_through_search_to_the_matching_skills_and_the_picked_one()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapGroup("meta").MapMetaRoutes(MetaRoutes.DefaultManifestFolder);
        server.MapGroup("search").MapSearchRoutes(MetaRoutes.DefaultManifestFolder);
        await server.StartAsync();
        var (metaUrl, searchUrl) = (ServiceEndpoints.MetaUrl, ServiceEndpoints.SearchUrl);
        ServiceEndpoints.MetaUrl = server.Urls.First() + "/meta/";
        ServiceEndpoints.SearchUrl = server.Urls.First() + "/search";
        // The recommendations services took the meta URL when the app started.
        var http = Locator.Current.GetService<IHttpClientFactory>()!;
        Locator.CurrentMutable.RegisterConstant<ICommandRecommendationsService>(new CommandRecommendationsService(ServiceEndpoints.MetaUrl, http));
        Locator.CurrentMutable.RegisterConstant<ICommandInterestsService>(new CommandInterestsService(ServiceEndpoints.MetaUrl, http));
        var folder = Directory.CreateTempSubdirectory("valbera-matches-").FullName;
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "hello\n");
        File.WriteAllText(Path.Combine(folder, "data.csv"), "name,qty\napple,3\n");
        var window = Assert.IsType<App>(Application.Current).OpenMainWindow();
        try
        {
            var router = window.ViewModel!.Router;
            TestApp.Until(() => router.Current is StartViewModel);

            await Locator.Current.GetService<InputController>()!.ProcessInputs(
                [Path.Combine(folder, "notes.txt"), Path.Combine(folder, "data.csv")], InputEvent.Path);
            TestApp.Until(() => router.Current is StartSearchViewModel);
            var search = ((StartSearchViewModel)router.Current!).SearchViewModel;
            TestApp.Until(() => search.InputFileTypeIds is { Length: 2 });

            search.SearchRefreshCommand.Execute("upper case").Subscribe();
            TestApp.Until(() => search.SearchResults?.Any(e => e.DisplayString == "upper case") == true);

            search.ShowMatchesCommand.Execute().Subscribe();
            TestApp.Until(() => router.Current is MatchesViewModel);
            var matches = (MatchesViewModel)router.Current!;
            var convert = Assert.Single(matches.Categories!);
            Assert.Equal("Convert", convert.Category);
            Assert.Equal(["convert to md", "convert to txt", "upper case"], convert.Skills.Select(e => e.Command).Order());
            TestApp.Until(() => window.GetVisualDescendants().OfType<MatchesView>().Any());

            // The search screen, back on top, takes the pick to the recipe editor; the plugin
            // manager it asks is not this server, so the command comes back to the search box.
            matches.SelectSkillCommand.Execute("upper case").Subscribe();
            TestApp.Until(() => router.Current is RecipeEditorViewModel || search.SearchString == "upper case");
        }
        finally
        {
            window.Close();
            (ServiceEndpoints.MetaUrl, ServiceEndpoints.SearchUrl) = (metaUrl, searchUrl);
            Locator.CurrentMutable.UnregisterCurrent<ICommandRecommendationsService>();
            Locator.CurrentMutable.UnregisterCurrent<ICommandInterestsService>();
        }
    }
}
