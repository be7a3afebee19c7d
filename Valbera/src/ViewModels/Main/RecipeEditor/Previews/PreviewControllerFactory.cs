/*
 * Maps a skill to the preview controller for its preview kind. Each controller gets the same
 * editor, step and executor-factory dependencies, plus the manifest's lazy-preview flag.
 */
using System;
using Valbera.Core;
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration;
using Valbera.Integration.Preview.FromToIcon;
using Valbera.Integration.Preview.Image;
using Valbera.Integration.Preview.Property;
using Valbera.ViewModels.Main.RecipeEditor.Previews.FromToIcon;
using Valbera.ViewModels.Main.RecipeEditor.Previews.Image;
using Valbera.ViewModels.Main.RecipeEditor.Previews.Property;
using Valbera.ViewModels.Main.RecipeEditor.Steps;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews;

public class PreviewControllerFactory
{
    public IPreviewController Create(AbstractSkill skill, AbstractSkillManifest manifest, RecipeEditorViewModel editorModel, RecipeStepViewModel stepModel, RecipeExecutorFactory recipeExecutorFactory)
    {
        // The arms are tested top to bottom against the skill's runtime type, so the first
        // matching pattern wins. A skill that matches none of the three types gets an
        // ArgumentException naming its type instead of a controller.
        return skill switch
        {
            SkillWithImagePreview previewImageSkill =>
                new ImagePreviewController(previewImageSkill, editorModel, stepModel, recipeExecutorFactory, manifest.IsLazyPreview),

            SkillWithPropertyPreview propertyPreviewSkill =>
                new PropertyPreviewController(propertyPreviewSkill, editorModel, stepModel, recipeExecutorFactory, manifest.IsLazyPreview),

            SkillWithFromToIconPreview fromToIconPreviewSkill =>
                new FromToIconPreviewController(fromToIconPreviewSkill, editorModel, stepModel, recipeExecutorFactory, manifest.IsLazyPreview),

            _ => throw new ArgumentException($"Unsupported preview type in skill {skill.GetType()}", nameof(skill))
        };
    }
}
