/*
 * Shows the current inputs on a routed screen. The public constructor resolves the shared
 * InputController through Splat and wires the add, remove and back commands to the controller and
 * the host router. Each activation binds the controller's InputSource to Inputs on the main-thread
 * scheduler.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Controls;
using DynamicData;
using DynamicData.Binding;
using Serilog;
using Valbera.Theme.ReactiveUi.Routing;
using Valbera.ViewModels.Input;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels.Main.InputFiles;

public partial class InputFilesViewModel : ViewModelBase, IRoutingViewModel
{
    private readonly InputController _inputController;
    private ReadOnlyObservableCollection<IInputViewModel> _inputs;

    public InputFilesViewModel(IRoutingScreen hostScreen) :
        this(Locator.Current.GetService<InputController>()!)
    {
        HostScreen = hostScreen;
        BackCommand = HostScreen.Router.NavigateBack;
        AddCommand = ReactiveCommand.Create<Control>(_inputController.OnSelectFilesMenu);

        // Remove can run only while SelectedInput is non-null, and the inner null check repeats
        // that guard when the command executes.
        RemoveCommand = ReactiveCommand.Create(() =>
        {
            if (SelectedInput != null)
            {
                _inputController.OnRemove(SelectedInput);
            }
        }, this.WhenAnyValue(x => x.SelectedInput).Select(e => e != null));

        this.WhenActivated(disposables =>
        {
            // Bind assigns a fresh collection to _inputs on each activation, and the subscription
            // ends on deactivation.
            _inputController.InputSource.Connect()
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Bind(out _inputs)
                .Subscribe()
                .DisposeWith(disposables);
            // Bind replaces _inputs without raising a change, and the field is null before the
            // first activation, so this makes bindings read Inputs again.
            this.RaisePropertyChanged(nameof(Inputs));
        });
    }

    public string UrlPathSegment => nameof(InputFilesViewModel);

    private InputFilesViewModel(InputController inputController)
    {
        _inputController = inputController;
    }

    public ReadOnlyObservableCollection<IInputViewModel> Inputs => _inputs;

    public ReactiveCommand<Control, Unit> AddCommand { get; set; }
    public ReactiveCommand<Unit, Unit> RemoveCommand { get; set; }
    public ReactiveCommand<Unit, Unit> BackCommand { get; set; }

    [Reactive]
    public partial FileInputViewModel SelectedInput { get; set; }

    public IRoutingScreen HostScreen { get; }
}
