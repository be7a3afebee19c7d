/*
 * Connects window-level behaviour to the view model: it reports focus changes, shows a loading
 * overlay driven by the view model's loading subject, publishes the window's position and size as
 * a rectangle, and installs keyboard shortcuts while the window is active. Loading requests are
 * kept on a stack, so when the innermost one ends, the one below it is shown again. Key bindings
 * are added on activation and removed when that activation scope is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Valbera.ViewModels.Main;
using Valbera.ViewModels.Main.Loading;
using Valbera.Views.Main;
using ReactiveUI;

namespace Valbera.Views;

public partial class MainWindow : BaseWindow<MainWindowViewModel>
{
    /// <summary>
    /// Open loading requests, newest on top; each null from the loading subject removes the top
    /// entry.
    /// </summary>
    private Stack<LoadingViewModel> _loadingViewModels;
    private LoadingViewModel? _currentLoadingViewModel;

    public MainWindow()
    {
        _loadingViewModels = new Stack<LoadingViewModel>();
        
        InitializeComponent();

        // Bubble routing is included so focus changes inside child controls are reported as well.
        AddHandler(InputElement.GotFocusEvent, (_, _) =>
        {
            // Pushes null when there is no top level, no focus manager, or no focused element.
            ViewModel?.FocusedElementObservable.OnNext(GetTopLevel(this)?.FocusManager?.GetFocusedElement());
        }, RoutingStrategies.Direct | RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        
        // OfType drops null view models, so the loading subscription is made for each non-null
        // view model that is assigned.
        this.GetObservable(ViewModelProperty)
            .OfType<MainWindowViewModel>()
            .Subscribe(viewModel =>
            {
                // Emissions are moved to the main thread because the handler changes LoadingPanel.
                viewModel.LoadingSubject
                    .ObserveOn(RxSchedulers.MainThreadScheduler)
                    .Subscribe(loadingViewModel =>
                    {
                        if (loadingViewModel is not null)
                        {
                            _loadingViewModels.Push(loadingViewModel);
                            _currentLoadingViewModel = loadingViewModel;
                            // One shared loading view model serves every request, so it is
                            // deactivated before being pointed at the new one. With request A,
                            // then B, the stack is [B, A] and B is shown. A null pops B and
                            // reactivates A, and a second null pops A and hides the panel.
                            viewModel.LoadingViewModel.Deactivate();
                            viewModel.LoadingViewModel.Activate(_currentLoadingViewModel);
                            
                            // The LoadingView is created only once and reused; it binds to the
                            // shared view model, not to each request.
                            if (LoadingPanel.Children.Count == 0)
                            {
                                LoadingPanel.Children.Add(new LoadingView
                                {
                                    DataContext = viewModel.LoadingViewModel,
                                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
                                });
                            }
                            LoadingPanel.IsVisible = true;
                        }
                        else
                        {
                            // A null that arrives with an empty stack skips the pop and only hides
                            // the panel.
                            if (_loadingViewModels.Any())
                            {
                                viewModel.LoadingViewModel.Deactivate();
                                _loadingViewModels.Pop();
                            }

                            if (_loadingViewModels.Any())
                            {
                                _currentLoadingViewModel = _loadingViewModels.Peek();
                                viewModel.LoadingViewModel.Activate(_currentLoadingViewModel);
                            }
                            else
                            {
                                LoadingPanel.IsVisible = false;
                                // Cancellation is cleared only after the last open request has
                                // ended.
                                viewModel.LoadingViewModel.IsCancelled = false;
                            }
                        }
                    });
            });
        this.WhenActivated(disposables =>
        {
            // Position, width and height changes each become a tick that samples the current
            // rectangle. WhenAnyValue emits the current Width and Height on subscribe, and
            // DistinctUntilChanged lets only one of those identical starting rectangles through.
            Observable.FromEventPattern<PixelPointEventArgs>(x => PositionChanged += x, x => PositionChanged -= x)
                .Select(e => 1)
                .Merge(this.WhenAnyValue(e => e.Width)
                    .Select(e => 1))
                .Merge(this.WhenAnyValue(e => e.Height)
                    .Select(e => 1))
                .Select(e => new Avalonia.Rect(Position.X, Position.Y, Width, Height))
                .DistinctUntilChanged()
                .Subscribe(e =>
                {
                    ViewModel!.WindowRect.OnNext(e);
                }).DisposeWith(disposables);
            
            // Paste is bound to V with either Control or Meta.
            var keyBindings = new List<KeyBinding>
            {
                new()
                {
                    Command = ViewModel!.PasteCommand,
                    Gesture = new KeyGesture(Key.V, KeyModifiers.Control)
                },
                new()
                {
                    Command = ViewModel!.PasteCommand,
                    Gesture = new KeyGesture(Key.V, KeyModifiers.Meta)
                },
                new()
                {
                    Command = ViewModel!.ExitCommand,
                    Gesture = new KeyGesture(Key.Q, KeyModifiers.Control)
                },
                new()
                {
                    Command = ViewModel!.ShowSettingsCommand,
                    Gesture = new KeyGesture(Key.OemComma, KeyModifiers.Control)
                }
            };
            
            KeyBindings.AddRange(keyBindings);
            
            // The exact binding instances are removed on deactivation, so later activations don't
            // add duplicates.
            Disposable.Create(() =>
            {
                foreach (var binding in keyBindings)
                {
                    KeyBindings.Remove(binding);
                }
            }).DisposeWith(disposables);
        });
    }
}
