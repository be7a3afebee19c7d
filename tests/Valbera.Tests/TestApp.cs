using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(Valbera.Tests.TestApp))]
// ReactiveUI's main-thread scheduler is bound to the first dispatcher it runs on; one application and
// dispatcher for the whole assembly (as the app has one) keeps it running from test to test.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Valbera.Tests;

/// <summary>
/// Starts the app as Program does (its services, then App), on the headless platform, with its
/// settings in a folder of its own and its internet check on the stand-in server.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        var home = Directory.CreateTempSubdirectory("valbera-gui-tests").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("VALBERA_INTERNET_CHECK_URL", "http://127.0.0.1:5080/");
        Program.Start(new ProgramArgs());
        return Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Runs the dispatcher until done holds, for at most 20 seconds, then asserts it.</summary>
    public static void Until(Func<bool> done, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(done))] string what = "")
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < deadline)
        {
            // Layout, and so the views' loading (their view models' activation), runs on render ticks.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(done(), what);
    }
}
