/*
 * View model for the main window that registers itself with Splat and hands commands, window and
 * internet tracking, shutdown handling and loading display to a MainWindowController. The menu is
 * bound through a MenuController that gets both this view model and that controller. FullRouterUrl
 * is derived from the router's URL stream. Internet tracking starts only from OnWindowOpened,
 * after construction.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Input;
using DynamicData;
using Valbera.Core;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Main.Loading;
using Valbera.ViewModels.Main.Menu;
using Valbera.ViewModels.Main.NoInternet;
using Valbera.ViewModels.Menu;
using Valbera.Views.Helpers;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;
using Exception = System.Exception;

namespace Valbera.ViewModels.Main;

public partial class MainWindowViewModel : ViewModelBase, Theme.ReactiveUi.Routing.IRoutingScreen, Integration.IShowLoading
{
    private readonly MainWindowController _controller;

    public MainWindowViewModel(WindowTracker tracker)
    {
        // Registered before the controllers are built, so code resolving this type through Splat's
        // locator gets this instance.
        Locator.CurrentMutable.RegisterConstant(this);
        
        Title  = Core.Properties.Resources.ApplicationName;
        _controller = new MainWindowController(this, tracker);
        
        // Commands are created on the controller before the window tracker and menu are bound.
        _controller.CreateCommands();
        _controller.BindWindowTracker();

        new MenuController(this, _controller).BindMenu();
        
        // Router's property initializer has already run when the constructor body executes, so it
        // is non-null here.
        _fullRouterUrlHelper = Router.GetFullUrlObservable()
                                     .ToProperty(this, e => e.FullRouterUrl);
    }
    
    /// <summary>
    /// Each read of this property calls the controller's Start again and returns that new task.
    /// </summary>
    public Task Start => _controller.Start();
    public Theme.ReactiveUi.Routing.RoutedState Router { get; } = new();

    public void OnWindowOpened()
    {
        _controller.BindInternetTracker();
    }

    public SourceList<IInputViewModel> InputSource { get; set; } = new();

    public Subject<LoadingViewModel> LoadingSubject { get; } = new();
    
    public string Title { get; set; }

    private LoadingViewModel? _loadingViewModel;
    
    /// <summary>
    /// Created on first read, then the same instance is returned on later reads.
    /// </summary>
    public LoadingViewModel LoadingViewModel => _loadingViewModel ??= new LoadingViewModel();
    
    [Reactive] public partial NoInternetViewModel NoInternetViewModel { get; set; }
    
    public ReactiveCommand<Unit, Unit>? PasteCommand { get; set; }
    
    public ReactiveCommand<Unit, Unit>? ExitCommand { get; set; }
    
    public ReactiveCommand<Unit, Unit>? ShowSettingsCommand { get; set; }
    
    [Reactive] public partial ObservableCollection<MenuItemViewModel> MenuItems { get; set; }
    
    [ObservableAsProperty(ReadOnly = false)] public partial string FullRouterUrl { get; }
    
    public Subject<Rect> WindowRect { get; set; } = new();
    /// <summary>
    /// Starts with null, so a new subscriber at once receives the current focused element or null.
    /// </summary>
    public ISubject<IInputElement?> FocusedElementObservable { get; set; } = new BehaviorSubject<IInputElement?>(null);
    
    public bool IsShutdownRequested { get; set; }

    public Task<bool> OnShutdownRequested()
    {
        return _controller.OnShutdownRequested();
    }

    public IDisposable ShowLoading(string? label = null,
                                   IProgress<int>? progress = null,
                                   CancellationTokenSource? cts = null)
    {
        return _controller.ShowLoading(label, progress, cts);
    }
}
