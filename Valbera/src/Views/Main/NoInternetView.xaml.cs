using System.Reactive.Disposables;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.NoInternet;

namespace Valbera.Views.Main;

public partial class NoInternetView : ReactiveUserControl<NoInternetViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NoInternetView"/> class.
    /// </summary>
    public NoInternetView()
    {
        // InitializeComponent must run first so the controls declared in the markup exist before
        // any activation logic could touch them.
        InitializeComponent();

        // The activation block is empty, so this view subscribes to nothing and holds no resources
        // to dispose.
        this.WhenActivated(disposables => { });
    }
}
