using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Valbera.Tests.TestApp))]

namespace Valbera.Tests;

/// <summary>
/// Starts the app as Program does (its services, then App), on the headless platform, with its
/// settings in a folder of its own.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var home = Directory.CreateTempSubdirectory("valbera-gui-tests").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Program.Start(new ProgramArgs());
        return Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
