/*
 * Carries property preview rows; Source raises no change notification, unlike Reactive properties.
 */
using System.Collections.ObjectModel;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews.Property;

public class PropertyPreviewViewModel : PreviewViewModel
{
    public ObservableCollection<PropertyViewModel> Source { get; set; }
}
