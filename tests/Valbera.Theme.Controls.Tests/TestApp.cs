using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Valbera.Theme.Controls.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace Valbera.Theme.Controls.Tests;

/// <summary>
/// A headless application with the Fluent theme and the theme's control templates.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new ControlStyles());
    }
}
