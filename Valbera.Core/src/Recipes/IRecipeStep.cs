namespace Valbera.Core.Recipes;

/// <summary>
/// One step of a <see cref="Recipe"/>'s sequence; <see cref="RecipeStep"/> is the kind a recipe
/// runs.
/// </summary>
public interface IRecipeStep
{
}
