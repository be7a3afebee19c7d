using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.RecipeEditor.Previews.FromToIcon;

namespace Valbera.Views.Main.RecipeEditor.Previews;

/// <summary>
/// View for FromToIconPreviewViewModel, shown as the preview of a recipe step.
/// </summary>
public partial class FromToIconPreviewView : ReactiveUserControl<FromToIconPreviewViewModel>
{
    public FromToIconPreviewView()
    {
        InitializeComponent();
    }
}
