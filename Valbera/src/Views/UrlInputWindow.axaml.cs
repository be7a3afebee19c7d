/*
 * Loads the window's markup, closes the window each time the view model's close command emits, and
 * calls the view model's Abort whenever the window is closing.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Valbera.ViewModels;
using Valbera.Theme.ReactiveUi;

namespace Valbera.Views;

public partial class UrlInputWindow : ReactiveChildWindow<UrlInputWindowViewModel>
{
    public UrlInputWindow()
    {
        AvaloniaXamlLoader.Load(this);
        this.WhenActivated(disposables => {
            if (ViewModel == null)
                return;
            // The subscription is tied to activation, so it is disposed when the view deactivates.
            ViewModel.CloseCommand?.Subscribe((Unit _) => Close())
                .DisposeWith(disposables);
        });
        // Runs on every close, including one started by the close command.
        Closing += (sender, args) => {
            ViewModel.Abort();
        };
    }

    private void ViewModel_CloseCommand(Unit obj)
    {
        Close();
    }
}
