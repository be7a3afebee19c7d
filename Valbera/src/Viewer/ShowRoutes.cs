using System;
using System.Linq;
using System.Threading.Tasks;
using Valbera.Core.Activations;
using Valbera.Core.Plugins;
using Valbera.Core.Recipes;
using Splat;

namespace Valbera.Viewer;

/// <summary>
/// Finds the Show skill for a file type: the first platform alternative of the blueprint the
/// plugin manager gives for the "show" command on that type.
/// </summary>
public static class ShowRoutes
{
    /// <summary>The route for the file type; null for no type, no Show skill, or a failed lookup.</summary>
    public static async Task<ShowRoute?> FindAsync(string? fileTypeId)
    {
        var pluginManager = Locator.Current.GetService<AbstractPluginManager>();
        if (string.IsNullOrEmpty(fileTypeId) || pluginManager == null)
            return null;

        try
        {
            var activationId = Locator.Current.GetService<IActivationService>()?.CurrentId;
            var blueprint = await pluginManager.GetBlueprintAsync(Recipe.FromCommand(ShowFolder.Category.ToLowerInvariant(), null), [fileTypeId], activationId);
            var alternative = blueprint?.GetPlatformAlternatives().FirstOrDefault();
            return alternative == null ? null : new ShowRoute(alternative.FullId, false);
        }
        catch (Exception ex)
        {
            LogHost.Default.Debug(ex, $"No show route for {fileTypeId}");
            return null;
        }
    }
}
