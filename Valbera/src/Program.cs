using System;
using System.Threading;
using Avalonia;
using Valbera.Core;
using Valbera.Splash;
using Valbera.Utils;
using Valbera.ViewModels.Main;
using ReactiveUI.Avalonia;

namespace Valbera;

internal static class Program
{
    /// <summary>
    /// Held for the life of the process: the first copy owns it, a second copy hands its
    /// arguments over and exits inside TryAcquireMutex.
    /// </summary>
    private static Mutex? _mutex;

    [STAThread]
    public static int Main(string[] args)
    {
        StartupTrace.Mark("main");
        // The single-instance check logs, so the resolver with Splat's logging comes first.
        ServiceResolver.Install();
        if (!SingleInstanceManager.AllowsMultipleInstances(args))
            _mutex = new SingleInstanceManager().TryAcquireMutex(args);

        var programArgs = ProgramArgsUtils.Parse(args);
        var splash = programArgs.NoSplash ? null : StartupSplash.Show();

        Start(programArgs);
        StartupTrace.Mark("services registered");

        App.Splash = splash;
        var exitCode = BuildAvaloniaApp(programArgs).StartWithClassicDesktopLifetime(args);
        GC.KeepAlive(_mutex);
        return exitCode;
    }

    /// <summary>
    /// Fills the resolver before the first window: the locator, the early services, the views and
    /// the services the view models resolve. Points the internet check at this machine when
    /// VALBERA_INTERNET_CHECK_URL names a server there.
    /// </summary>
    public static void Start(ProgramArgs programArgs)
    {
        ServiceResolver.Install();
        ViewRegistrations.StartScan();
        Registry.StartEarly();
        Registry.Start(programArgs);
        if (Environment.GetEnvironmentVariable("VALBERA_INTERNET_CHECK_URL") is { Length: > 0 } url)
            InternetObservable.Urls = [url];
    }

    // Avalonia configuration, also used by the visual designer.
    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp(new ProgramArgs());

    public static AppBuilder BuildAvaloniaApp(ProgramArgs programArgs)
    {
        // A -uiscale argument overrides the scale the desktop reports.
        if (programArgs.UiScale is { } scale && scale > 0)
            Environment.SetEnvironmentVariable("AVALONIA_GLOBAL_SCALE_FACTOR", scale.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return AppBuilder.Configure<App>()
                         .UsePlatformDetect()
                         .LogToTrace()
                         .UseReactiveUI(rx => rx.WithExceptionHandler(ReactiveExceptions.Instance)
                                                .WithRegistration(ViewRegistrations.Register));
    }
}
