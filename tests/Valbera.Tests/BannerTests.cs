using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Markdown.Avalonia;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Splat;
using StandInServer;
using IBannerService = Valbera.Core.Banner.IBannerService;
using BannerService = Valbera.Core.Banner.BannerService;
using Valbera.Core.Settings;
using Valbera.License.Client;
using Valbera.Views.Banners;
using Valbera.Views.Main.Start;

namespace Valbera.Tests;

/// <summary>
/// The start screen's banner from the meta stand-in (in-process, on a free loopback port), behind the
/// activation check: the activation is the test's own, set in the settings and taken out again.
/// </summary>
public class BannerTests
{
    [AvaloniaFact]
    public async Task The_start_screen_shows_the_home_banner_of_the_stand_in()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port; server.Urls reports the real one only after
        // StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        server.MapGroup("meta").MapMetaRoutes(MetaRoutes.DefaultManifestFolder);
        await server.StartAsync();
        // The banner service took the meta URL when the app started.
        Locator.CurrentMutable.RegisterConstant<IBannerService>(new BannerService(server.Urls.First() + "/meta/", Locator.Current.GetService<IHttpClientFactory>()!));
        var settings = Locator.Current.GetService<ISettingsService>()!;
        // Kept so the finally block can put the user's activation back.
        var activation = settings.Current.Activation;
        settings.Current.Activation = new Activation { ActivationId = Guid.NewGuid(), IsAnonymous = true };
        var window = Assert.IsType<App>(Application.Current).OpenMainWindow();
        try
        {
            // The banner is fetched over HTTP after the start view loads, so the dispatcher is
            // pumped until its call-to-action appears.
            TestApp.Until(() => window.GetVisualDescendants().OfType<StartView>().SelectMany(e => e.GetVisualDescendants()).OfType<BannerCta>().Any());
            var start = window.GetVisualDescendants().OfType<StartView>().Single();
            Assert.Equal("Convert whole folders at once with **Valbera Pro**.",
                start.GetVisualDescendants().OfType<BannerText>().Single().GetVisualDescendants().OfType<MarkdownScrollViewer>().Single().Markdown);
            Assert.Equal("See plans", start.GetVisualDescendants().OfType<BannerCta>().Single().GetVisualDescendants().OfType<Button>().Single().Content);
        }
        finally
        {
            window.Close();
            settings.Current.Activation = activation;
            Locator.CurrentMutable.UnregisterCurrent<IBannerService>();
        }
    }
}
