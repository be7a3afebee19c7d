/*
 * One title and value row of a property preview.
 */
namespace Valbera.ViewModels.Main.RecipeEditor.Previews.Property;

public class PropertyViewModel : ViewModelBase
{
    public string Title { get; set; }
    public string Value { get; set; }
}
