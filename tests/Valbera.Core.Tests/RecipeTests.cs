using Valbera.Core.Recipes;

namespace Valbera.Core.Tests;

/// <summary>
/// A recipe as it is saved to its file and read back, and as it is exported as a command line.
/// </summary>
public class RecipeTests
{
    [Fact]
    public void A_saved_recipe_reads_back_with_the_texts_of_its_step()
    {
        var recipe = Recipe.FromCommand("upper case", null, new() { ["Extension"] = "md" });
        var step = recipe.RecipeSequence[0];
        (step.Title, step.Help, step.HideHelp) = ("Shout", "Makes every letter a capital.", true);

        var back = new Recipe(recipe.SaveAsXml(), null).RecipeSequence[0];

        Assert.Equal(("Shout", "Makes every letter a capital.", true), (back.Title, back.Help, back.HideHelp));
        Assert.Equal("md", back.Parameters["Extension"]);
    }

    [Fact]
    public void A_command_without_parameters_exports_as_a_command_line()
    {
        Assert.Equal("valberacli -i <INPUT> -o <OUTPUT> -c \"upper case\"", Recipe.FromCommand("upper case", null).SaveAsScript());
    }
}
