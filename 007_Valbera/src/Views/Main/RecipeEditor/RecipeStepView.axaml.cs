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
        this.WhenActivated(disposables => { });
    }
}
