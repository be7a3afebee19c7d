/*
 * Collects newline-separated paths typed by the user and passes them to the InputController as
 * path inputs. LoadEnabled tracks Lines reactively, and ShowDialog resolves this view model's view
 * and shows it as a modal dialog.
 */
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Valbera.Theme.Utils;
using Valbera.ViewModels.Input;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Valbera.ViewModels;

public partial class PathInputWindowViewModel : ViewModelBase {
    private readonly InputController _inputController;
    public PathInputWindowViewModel() : this(Splat.Locator.Current.GetService<InputController>()) {
    }
    [Reactive] private string _lines = string.Empty;
    [Reactive] private ReactiveCommand<Unit, Unit> _loadCommand;
    [ObservableAsProperty] public partial bool LoadEnabled { get; }

    private PathInputWindowViewModel(
        InputController inputController
    ) {
        _inputController = inputController;
        // True only when Lines has non-whitespace text, so "  \n " gives false.
        _loadEnabledHelper = this.WhenAnyValue(x => x.Lines)
            .Select(e => e.Trim().Length > 0)
            .ToProperty(this, e => e.LoadEnabled);
        LoadCommand = ReactiveCommand.CreateFromTask(Load);
    }

    private Task Load() {
        // Trimming each split also strips a trailing "\r", so "a\r\n\n b" yields ["a", "b"].
        var splits = Lines.Split('\n')
            .Select(e => e.Trim())
            .Where(e => !string.IsNullOrEmpty(e))
            .ToArray();
        return _inputController.ProcessInputs(
            splits,
            InputEvent.Path
        );
    }

    public async Task ShowDialog() {
        // Returns without showing anything if the resolved view is not a Window.
        if (ViewLocator.GetCurrent().ResolveViewUnsafe(this, null) is not Window window) {
            return;
        }

        window.DataContext = this;
        await window.ShowDialog(AvaloniaUtils.GetWindow());
    }
}
