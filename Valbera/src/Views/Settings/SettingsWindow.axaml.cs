/*
 * Show keeps a single settings window in a static field. The first call creates it with a new view
 * model for the requested section. Later calls switch the open window to that section, restore it
 * if minimized, and activate it. Closing the window disposes its view model and clears the field,
 * so the next call builds a fresh one.
 */
using Avalonia.Markup.Xaml;
using Valbera.Theme.ReactiveUi;
using Valbera.ViewModels.Main;
using Valbera.ViewModels.Settings;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;

namespace Valbera.Views.Settings;

public partial class SettingsWindow : ReactiveChildWindow<SettingsWindowViewModel>
{
    private static SettingsWindow? _open;

    public SettingsWindow()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            // The subscription is tied to the activation scope, so it ends when the view
            // deactivates instead of outliving it.
            ViewModel!.CloseCommand.Subscribe(_ =>
            {
                Close();
            }).DisposeWith(disposables);
        });
    }

    public static SettingsWindow Show(Avalonia.Controls.Window? owner, MainWindowController main, SettingsSection section)
    {
        if (_open == null)
        {
            _open = new() { DataContext = new SettingsWindowViewModel(main, section) };
            _open.Closed += delegate
            {
                _open.ViewModel?.Dispose();
                _open = null;
            };
            if (owner != null)
            {
                _open.Show(owner);
            }
            else
            {
                _open.Show();
            }
        }
        else
        {
            _open.ViewModel!.ShowSection(section);
            // Activate alone would leave a minimized window hidden, so its state is set back to
            // Normal first.
            if (_open.WindowState == Avalonia.Controls.WindowState.Minimized)
            {
                _open.WindowState = Avalonia.Controls.WindowState.Normal;
            }
            _open.Activate();
        }
        return _open;
    }
}
