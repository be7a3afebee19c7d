using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Valbera.Theme.Helpers;
using Valbera.ViewModels.Main.RecipeEditor.Steps;

namespace Valbera.Views.Main.RecipeEditor;

/// <summary>
/// View for one step of the recipe editor: its title, preview, parameters, options and credits.
/// Activating it activates the step, which then follows the preview file and the window size.
/// </summary>
public partial class RecipeStepView : ReactiveUserControl<RecipeStepViewModel>
{
    public RecipeStepView()
    {
        InitializeComponent();
        // The step renders its preview only once this view is loaded.
        this.Loadable();
        // As in RecipeEditorView: the step's properties set on activation are announced again.
        this.WhenActivated(disposables => Dispatcher.UIThread.Post(() => ViewModel?.RaisePropertyChanged(string.Empty)));
    }
}
