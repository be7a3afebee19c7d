/*
 * Creates a shortcut that runs a recipe. It writes the name and output directory onto the recipe,
 * saves the recipe to application data, asks IShortcutService to create the shortcut, and sets up
 * the agent when requested. Errors from the shortcut service or the agent setup are shown in an
 * exception dialog and do not reach the caller. Unlike the hotkey and trigger paths, an empty
 * output directory is passed through unchanged.
 */
using System;
using Valbera.Core;
using Valbera.Core.Recipes;
using Valbera.Platform;
using Valbera.Theme.Controls.MessageBox;
using ReactiveUI;
using Splat;

namespace Valbera.Services;

public class ShortcutManager
{
    private readonly IShortcutService _shortcutService;
    private readonly RecipeManager _recipeManager;
    private readonly IPlatformService _platformService;
    private readonly IMessageBoxService _messageBoxService;

    /// <summary>
    /// The three remaining dependencies come from the Splat locator.
    /// </summary>
    public ShortcutManager(IShortcutService shortcutService)
	    : this(shortcutService, Locator.Current.GetService<RecipeManager>()!, Locator.Current.GetService<IPlatformService>()!, Locator.Current.GetService<IMessageBoxService>()!)
    {
    }

    private ShortcutManager(IShortcutService shortcutService, RecipeManager recipeManager, IPlatformService platformService, IMessageBoxService messageBoxService)
    {
        _shortcutService = shortcutService;
        _recipeManager = recipeManager;
        _platformService = platformService;
        _messageBoxService = messageBoxService;
    }
    
    public async System.Threading.Tasks.Task CreateShortcut(string name, string outputDirectory, bool runInAgent, Recipe recipe)
    {
        recipe.Name = name;
        recipe.OutputDirectory = outputDirectory;
        
        // Outside the try block, so a failure while saving the recipe reaches the caller instead
        // of the dialog.
        var recipePath = _recipeManager.SaveToApplicationData(recipe);
		
        try
        {
            await _shortcutService.CreateShortcut(name, runInAgent, recipePath);

            if (runInAgent)
            {
                _platformService.SetupAgent();
            }
        }
        catch (Exception e)
        {
	        // The exception ends here after it is shown, so callers cannot tell that the shortcut
	        // was not created.
	        await _messageBoxService.ShowException(e);
        }
    }
}
