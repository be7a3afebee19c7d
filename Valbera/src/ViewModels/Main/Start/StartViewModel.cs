/*
 * Holds the start screen's reactive state and command slots, whose behaviour comes from a
 * StartController built per instance. The controller assigns the commands once at construction,
 * binds its inputs on each activation and releases them when that activation is disposed. It also
 * starts a banner refresh without awaiting it, from the first-activation hook only.
 */
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Valbera.Core.Recipes;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.Utils;
using Valbera.ViewModels.Banners;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Main.Start;

public partial class StartViewModel : ViewModelBase, IRoutingViewModel
{
    [Reactive] private bool showDropZones;

    [Reactive] private DropZonesViewModel dropZonesViewModel;

    [Reactive] private Banners.BannerViewModel banner;

    [Reactive] private string recipePath;

    [Reactive] private string recipeName;

    public string UrlPathSegment { get; } = "StartViewModel";

    public StartViewModel(IRoutingScreen screen)
    {
        HostScreen = screen;

        var controller = new StartController(this);
        // The commands are settable properties so that the controller can assign them here, before
        // the view binds to them.
        controller.BindCommands();

        this.WhenActivated(disposable =>
        {
            controller.BindInputs().DisposeWith(disposable);
        });

        FirstActivated(_ => { controller.RefreshBanner().FireAndForget(); });
    }

    public ReactiveCommand<(object? view, DragEventArgs? eventArgs), Unit> DropCommand { get; set; }

    public ReactiveCommand<Unit, Unit> ClearRecipeCommand { get; set; }

    public ReactiveCommand<Unit, Unit> SelectFilesFromComputerCommand { get; set; }

    public ReactiveCommand<Control?, Unit> SelectFilesOtherCommand { get; set; }

    public ReactiveCommand<(object? view, DragEventArgs? eventArgs), Unit> DragFilesEnterCommand { get; set; }

    public ReactiveCommand<(object? view, DragEventArgs? eventArgs), Unit> DragFilesLeaveCommand { get; set; }

    public IRoutingScreen HostScreen { get; }
}
