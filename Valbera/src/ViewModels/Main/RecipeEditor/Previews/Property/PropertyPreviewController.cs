/*
 * Turns a skill's list of property preview entries into title and value rows and hands the model a
 * new collection on every update.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Valbera.Core;
using Valbera.Integration.Preview.Property;
using Valbera.ViewModels.Main.RecipeEditor.Steps;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews.Property;

public class PropertyPreviewController
    : AbstractPreviewController<SkillWithPropertyPreview, PropertyPreviewViewModel>
{
    public PropertyPreviewController(SkillWithPropertyPreview skill, RecipeEditorViewModel editorModel,
        RecipeStepViewModel stepModel, RecipeExecutorFactory recipeExecutorFactory, bool isLazy = false) : base(skill,
        editorModel, stepModel, recipeExecutorFactory, isLazy)
    {
    }

    protected override PropertyPreviewViewModel CreateModel()
    {
        return new PropertyPreviewViewModel();
    }

    protected override void SetModelFromSkill(object? previewSource)
    {
        // The collection is built fresh each time and assigned whole, so rows never mix with those
        // of an earlier update.
        var source = new ObservableCollection<PropertyViewModel>();

        // Only a List<PropertyPreviewData> is accepted; any other source, null included, leaves
        // the preview with no rows.
        if (previewSource is List<PropertyPreviewData> previewData)
        {
            foreach (var data in previewData)
            {
                // Label becomes Title, and rows keep the order of the list.
                PropertyViewModel model = new PropertyViewModel()
                {
                    Title = data.Label, Value = data.Value
                };

                source.Add(model);
            }
        }

        Model.Source = source;
    }
}
