using Valbera.Core.Recipes;

namespace Valbera.Core.Plugins.Manifests.Commands;

/// <summary>
/// One command a skill answers to, with the parameter values the command implies (Options).
/// </summary>
public class CommandMatch
{
    /// <summary>
    /// The command text, for example "convert to png".
    /// </summary>
    public string Match { get; set; }

    public string Subcommand { get; set; }

    /// <summary>
    /// The full id of the skill that runs the command.
    /// </summary>
    public string SkillId { get; set; }

    public int Weight { get; set; }

    public string Category { get; set; }

    public string ToFileType { get; set; }

    public Dictionary<string, object> Options { get; set; }

    public bool HasOptions => Options is { Count: > 0 };

    /// <summary>
    /// The match shown to the user for the skill (the editor's title and the saved step).
    /// </summary>
    public bool IsPresentation { get; set; }

    /// <summary>
    /// True when the skill is a recipe of other skills.
    /// </summary>
    public bool IsRecipe { get; set; }

    public static CommandMatch FromStep(RecipeStep step)
    {
        return new CommandMatch
        {
            Match = step.Command,
            Subcommand = step.Subcommand,
            SkillId = step.SkillId,
            Category = step.Category,
            ToFileType = step.ToFileType,
        };
    }

    public override string ToString() => Match;
}
