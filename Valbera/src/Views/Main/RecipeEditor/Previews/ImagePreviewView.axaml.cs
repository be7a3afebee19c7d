using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.RecipeEditor.Previews.Image;

namespace Valbera.Views.Main.RecipeEditor.Previews;

/// <summary>
/// View for ImagePreviewViewModel, shown as the preview of a recipe step.
/// </summary>
public partial class ImagePreviewView : ReactiveUserControl<ImagePreviewViewModel>
{
    public ImagePreviewView()
    {
        InitializeComponent();
    }
}
