/*
 * Avalonia control for LoadingViewModel that loads its markup, then subscribes to ReactiveUI view
 * activation.
 */
using ReactiveUI;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.Loading;

namespace Valbera.Views.Main;

public partial class LoadingView : ReactiveUserControl<LoadingViewModel>
{
    public LoadingView()
    {
        // Builds the controls from the markup before the activation subscription is set up.
        InitializeComponent();

        this.WhenActivated(disposables =>
        {

        });
    }
}
