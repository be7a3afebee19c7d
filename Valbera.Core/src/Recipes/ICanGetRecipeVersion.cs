/*
 * Tests whether recipe XML text matches the implementer's version.
 */
namespace Valbera.Core.Recipes;

public interface ICanGetRecipeVersion
{
    bool IsVersion(string xml);
}
