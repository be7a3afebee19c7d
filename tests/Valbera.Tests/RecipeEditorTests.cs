using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Splat;
using StandInServer;
using Valbera.Core;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Valbera.Core.Recommendations;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Main.RecipeEditor;
using Valbera.ViewModels.Parameters.Text;
using Valbera.Views.Main.RecipeEditor;
using Valbera.Views.Parameters.Text;

namespace Valbera.Tests;

public class RecipeEditorTests
{
    /// <summary>
    /// Runs queued dispatcher jobs every 10 ms until done holds or 20 seconds pass. Unlike
    /// TestApp.Until, it neither ticks the render timer nor asserts. On a timeout it returns
    /// quietly, and the asserts after it report what did not happen.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        // One more pass, so work queued while the last check ran also gets done.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task A_matched_skill_opens_in_the_recipe_editor_with_its_parameters()
    {
        // The stand-in meta service offers the stand-in plugin's skills; its feed serves the plugin.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapGroup("meta").MapMetaRoutes(MetaRoutes.DefaultManifestFolder);
        server.MapGroup("nuget").MapPluginFeedRoutes();
        server.MapGroup("search").MapSearchRoutes(MetaRoutes.DefaultManifestFolder);
        server.MapGroup("license").MapLicenseRoutes();
        await server.StartAsync();
        // ServiceEndpoints is static and shared by every test in the assembly, so its values are
        // saved here and put back at the end.
        var (nugetUrl, metaUrl, searchUrl, licenseUrl) = (ServiceEndpoints.NugetUrl, ServiceEndpoints.MetaUrl, ServiceEndpoints.SearchUrl, ServiceEndpoints.LicenseUrl);
        ServiceEndpoints.NugetUrl = server.Urls.First() + "/nuget";
        ServiceEndpoints.MetaUrl = server.Urls.First() + "/meta/";
        ServiceEndpoints.SearchUrl = server.Urls.First() + "/search";
        ServiceEndpoints.LicenseUrl = server.Urls.First() + "/license/";
        // The app made its recommendation services on the meta URL it started with.
        var http = Locator.Current.GetService<IHttpClientFactory>()!;
        Locator.CurrentMutable.RegisterConstant<ICommandRecommendationsService>(new CommandRecommendationsService(ServiceEndpoints.MetaUrl, http));
        Locator.CurrentMutable.RegisterConstant<ICommandInterestsService>(new CommandInterestsService(ServiceEndpoints.MetaUrl, http));

        var app = Assert.IsType<App>(Application.Current);
        var window = app.OpenMainWindow();
        // Inputs go in only once the router shows a first screen.
        Pump(() => window.ViewModel!.Router.Current is not null);

        var folder = Directory.CreateTempSubdirectory("valbera-editor").FullName;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "hello");
        File.WriteAllText(Path.Combine(folder, "b.md"), "# hello");
        var inputs = Locator.Current.GetService<InputController>()!;
        await inputs.ProcessInputs([Path.Combine(folder, "a.txt"), Path.Combine(folder, "b.md")], InputEvent.Computer);

        // The skill that matches "convert to md" for these files, as the matches screen picks it.
        var errors = new List<Exception>();
        var recipe = Recipe.FromCommand("convert to md", null);
        // Errors are collected rather than thrown, so the Assert.Empty below reports any failure
        // to build the blueprint.
        var blueprint = await new CloudPluginManager((_, e) => errors.Add(e), ValberaServiceProvider.Current.HttpClientFactory, server.Urls.First() + "/meta")
            .GetBlueprintAsync(recipe, inputs.InputFileTypeIds, null);
        Assert.Empty(errors);

        var editor = new RecipeEditorViewModel(window.ViewModel!);
        // The editor is loaded from the blueprint before it is navigated to, so its view is made
        // over a filled step list.
        await editor.InitAsync(blueprint, recipe, 0);
        window.ViewModel!.Router.Navigate.Execute(editor).Subscribe();
        // A TextParameterView appears only once layout has built the editor's view down to the
        // step's parameter.
        Pump(() => window.GetVisualDescendants().OfType<TextParameterView>().Any());

        Assert.Single(window.GetVisualDescendants().OfType<RecipeEditorView>());
        Assert.Equal(2, editor.InputCount);
        var step = editor.SelectedStep!;
        Assert.Equal("Upper Case", step.Title);
        var extension = Assert.IsType<TextParameterViewModel>(Assert.Single(step.ParameterSource.Items));
        Assert.Equal("md", extension.Value);
        Assert.Single(window.GetVisualDescendants().OfType<TextParameterView>());

        extension.Value = "txt";
        // The new value shows in GetRecipe's first step under "Extension" at once, with no
        // dispatcher run between.
        Assert.Equal("txt", editor.GetRecipe().RecipeSequence[0].Parameters["Extension"]);
        window.Close();
        Locator.CurrentMutable.UnregisterCurrent<ICommandRecommendationsService>();
        Locator.CurrentMutable.UnregisterCurrent<ICommandInterestsService>();
        (ServiceEndpoints.NugetUrl, ServiceEndpoints.MetaUrl, ServiceEndpoints.SearchUrl, ServiceEndpoints.LicenseUrl) = (nugetUrl, metaUrl, searchUrl, licenseUrl);
    }
}
