/*
 * Shows a skill's from/to preview by giving the base controller an empty model and filling it from
 * each preview source it receives. The lists, icon category and warning are copied in when the
 * source is FromToIconPreviewData, and reset otherwise.
 */
using System.Collections.ObjectModel;
using Valbera.Core;
using Valbera.Integration.Preview.FromToIcon;
using Valbera.ViewModels.Main.RecipeEditor.Steps;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews.FromToIcon;

public class FromToIconPreviewController
    : AbstractPreviewController<SkillWithFromToIconPreview, FromToIconPreviewViewModel>
{
    public FromToIconPreviewController(SkillWithFromToIconPreview skill, RecipeEditorViewModel editorModel,
        RecipeStepViewModel stepModel, RecipeExecutorFactory recipeExecutorFactory, bool isLazy = false) : base(skill,
        editorModel, stepModel, recipeExecutorFactory, isLazy)
    {
    }

    protected override FromToIconPreviewViewModel CreateModel()
    {
        return new FromToIconPreviewViewModel();
    }

    protected override void SetModelFromSkill(object? previewSource)
    {
        if (previewSource is FromToIconPreviewData data)
        {
            // New collections are assigned rather than edited, so each update replaces both lists
            // with copies of the data.
            Model.From = new ObservableCollection<string>(data.From);
            Model.To = new ObservableCollection<string>(data.To);
            Model.CategoryType = data.Icon;
            Model.Warning = data.Warning;
        }
        else
        {
            // Any other source, null included, resets to empty lists, no icon and no warning, so
            // earlier data does not stay shown.
            Model.From = new ObservableCollection<string>();
            Model.To = new ObservableCollection<string>();
            Model.CategoryType = Integration.Meta.CategoryType.None;
            Model.Warning = null;
        }
    }
}
