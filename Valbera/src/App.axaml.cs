using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Valbera.Core;
using Valbera.Localization;
using Valbera.Services;
using Valbera.Splash;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Utils;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Main;
using Valbera.Views;
using Valbera.Views.Helpers;
using Valbera.Viewer;
using Valbera.ViewModels.Viewer;
using Valbera.Views.Viewer;
using Splat;

namespace Valbera;

/// <summary>
/// The application: opens the main window, takes the arguments a second copy hands over, and
/// shuts down when asked.
/// </summary>
public class App : Application, IApplication
{
    /// <summary>
    /// The splash the start showed, closed once the main window has opened.
    /// </summary>
    internal static ISplashWindow? Splash { get; set; }

    private NamedPipeManager? _pipe;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Locator.CurrentMutable.RegisterConstant<IApplication>(this);
        LocalizeExtension.Lookup = key => Locator.Current.GetService<ILocalizerService>()?.Get(key);
        // ReactiveUI's errors show in the app's exception box instead of ending the app.
        ReactiveExceptions.Target = System.Reactive.Observer.Create<Exception>(e =>
            Dispatcher.UIThread.Post(() => Locator.Current.GetService<IMessageBoxService>()?.ShowException(e)));

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            if (Locator.Current.GetService<ProgramArgs>() is { ShowInViewer: true } args)
            {
                desktop.MainWindow = OpenViewerWindow(args.ViewerFiles ?? []);
                base.OnFrameworkInitializationCompleted();
                return;
            }
            desktop.MainWindow = OpenMainWindow();
            desktop.Exit += (_, _) => _pipe?.Dispose();
            ListenForOtherInstances();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builds the main window on its view model; once it has opened, the view model starts (the
    /// start screen, then any files from the arguments). Closing asks the view model first: it
    /// may keep the window open (an exit prompt or an update).
    /// </summary>
    public MainWindow OpenMainWindow()
    {
        var window = new MainWindow();
        var viewModel = new MainWindowViewModel(new WindowTracker(window));
        window.ViewModel = viewModel;
        window.DataContext = viewModel;

        window.Opened += async (_, _) =>
        {
            StartupTrace.Mark("main window opened");
            Splash?.Close();
            Splash = null;
            viewModel.OnWindowOpened();
            await viewModel.Start;
        };
        window.Closing += async (_, e) =>
        {
            if (viewModel.IsShutdownRequested)
                return;
            e.Cancel = true;
            if (await viewModel.OnShutdownRequested())
                return;
            viewModel.IsShutdownRequested = true;
            window.Close();
        };
        window.Show();
        return window;
    }

    /// <summary>
    /// Viewer mode (-show): the viewer window alone, on the files named, at the first of them.
    /// </summary>
    public Window OpenViewerWindow(string[] files)
    {
        Splash?.Close();
        Splash = null;
        var items = files.Select(e => new ViewerItemViewModel(System.IO.Path.GetFullPath(e), ViewerCatalog.KindOf(e))).ToList();
        if (ViewerWindow.Show(null, items, items.FirstOrDefault()?.Path) is { } viewer)
            return viewer;
        var empty = new ViewerWindow { DataContext = new ViewerViewModel() };
        empty.Show();
        return empty;
    }

    public void Shutdown()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
                window.Close();
        });
    }

    /// <summary>
    /// A second copy writes its arguments into the named pipe and exits; the files it names are
    /// added to this one's inputs.
    /// </summary>
    private void ListenForOtherInstances()
    {
        _pipe = new NamedPipeManager(Core.Properties.Resources.NamedPipesName);
        _pipe.ReceiveString += text => Dispatcher.UIThread.Post(async () =>
        {
            var args = ProgramArgsUtils.Parse(text);
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
                window.Activate();
            if (args.InputPatterns != null && args.InputPatterns.Any())
                await Locator.Current.GetService<InputController>()!.ProcessInputs(args.InputPatterns, InputEvent.ContextMenu);
        });
        _pipe.StartServer();
    }
}
