/*
 * Builds a preview controller for one skill and its manifest, tied to a recipe editor and an
 * executor factory.
 */
using Valbera.Core;
using Valbera.Core.Plugins.Manifests;
using Valbera.Integration;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews;

public interface IPreviewControllerFactory {
    IPreviewController Create(AbstractSkill skill, AbstractSkillManifest manifest, RecipeEditorViewModel recipeEditorViewModel, RecipeExecutorFactory recipeExecutorFactory);
}
