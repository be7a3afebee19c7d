/*
 * Closes this child window each time its view model's LoadCommand emits a value, subscribing on
 * activation.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Controls;
using Valbera.Theme.ReactiveUi;
using Valbera.ViewModels;
using ReactiveUI;

namespace Valbera.Views;

public partial class PathInputWindow : ReactiveChildWindow<PathInputWindowViewModel>
{
    public PathInputWindow()
    {
        InitializeComponent();

        this.WhenActivated(this.OnActivated);
    }

    private void OnActivated(CompositeDisposable disposables)
    {
        var vm = ViewModel;

        // With no view model at activation nothing is subscribed; the subscription is disposed on
        // deactivation.
        vm?.LoadCommand.Subscribe(_ =>
        {
            Close();
        }).DisposeWith(disposables);
    }
}
