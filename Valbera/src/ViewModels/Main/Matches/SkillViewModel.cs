/*
 * Holds one skill's label, description, command and category for display.
 */
namespace Valbera.ViewModels.Main.Matches;

public class SkillViewModel: ViewModelBase
{
    public string Label { get; set; }
    public string Description { get; set; }
    public string Command { get; set; }
    public string Category { get; set; }
}
