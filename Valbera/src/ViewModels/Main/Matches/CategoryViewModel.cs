/*
 * Holds one skill category's name and the skills listed under it.
 */
namespace Valbera.ViewModels.Main.Matches;

public class CategoryViewModel: ViewModelBase
{
    public string Category { get; set; }
    public List<SkillViewModel> Skills { get; set; }
}
