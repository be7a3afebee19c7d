using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.RecipeEditor.Previews.Property;

namespace Valbera.Views.Main.RecipeEditor.Previews;

/// <summary>
/// View for PropertyPreviewViewModel, shown as the preview of a recipe step.
/// </summary>
public partial class PropertyPreviewView : ReactiveUserControl<PropertyPreviewViewModel>
{
    public PropertyPreviewView()
    {
        InitializeComponent();
    }
}
