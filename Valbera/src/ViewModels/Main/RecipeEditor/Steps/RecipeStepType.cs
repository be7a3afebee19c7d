/*
 * Kinds of step shown in the recipe editor.
 */
namespace Valbera.ViewModels.Main.RecipeEditor.Steps
{
    public enum RecipeStepType
    {
        Search,
        Skill,
        Output,
        Options
    }
}
