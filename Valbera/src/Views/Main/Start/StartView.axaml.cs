/*
 * Ties a ReactiveUI user control typed to StartViewModel to its XAML markup and registers an
 * activation hook.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.Start;
using ReactiveUI;

namespace Valbera.Views.Main.Start;

public partial class StartView : ReactiveUserControl<StartViewModel>
{
    public StartView()
    {
        // Builds the control tree from the XAML markup before activation is set up.
        AvaloniaXamlLoader.Load(this);
        this.WhenActivated(disposables => { });
    }
}
