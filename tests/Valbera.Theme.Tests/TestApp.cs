/*
 * Headless Avalonia application with the Fluent theme, registered by the assembly attribute as the
 * host for this project's UI tests.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Valbera.Theme.Tests.TestApp))]

namespace Valbera.Theme.Tests;

public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
