/*
 * Handles recipe files in two ways: it saves and opens them through the platform's file dialogs,
 * filtered to the .recipe extension and starting at the desktop, and it writes them silently into
 * a "recipes" folder under the application data directory. The hotkey, shortcut and trigger folder
 * managers use that second path to store the recipe each entry points to.
 */
using System;
using System.IO;
using System.Linq;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Platform;
using Valbera.Integration.Utils;
using Valbera.Services.Platform;
using Splat;

namespace Valbera.Services;

public class RecipeManager
{
    private readonly IPlatformService _platformService;

    public RecipeManager()  : this(Locator.Current.GetService<IPlatformService>()!)
    {
    }

    private RecipeManager(IPlatformService platformService)
    {
        _platformService = platformService;
    }

    /// <summary>
    /// Returns a new list on every access, with a single filter for ".recipe".
    /// </summary>
    private System.Collections.Generic.List<FileDialogFilter> Filters => new()
    {
        new FileDialogFilter
        {
            Extensions = new() { "recipe" }, 
            Name = "Valbera Recipe"
        }
    };

    public async System.Threading.Tasks.Task Save(Recipe recipe)
    {
        var defaultFileName = $"{recipe.Name.Capitalize()}.recipe";
        
        // A null or empty path means the dialog was cancelled, and nothing is written.
        var path = await _platformService.ShowSaveFileDialogAsync(_platformService.GetDesktopPath(), defaultFileName, Filters);
        if (string.IsNullOrEmpty(path))
	        return;
        
        var xml = recipe.SaveAsXml();
        await System.IO.File.WriteAllTextAsync(path, xml);
    }
    
    public async System.Threading.Tasks.Task<Recipe?> Open()
    {
        // Only the first selected path is used; no selection, or an empty path, returns null.
        var paths = await _platformService.ShowOpenFileDialogAsync(_platformService.GetDesktopPath(), Filters);
        if (paths != null && paths.Any())
        {
	        var path = paths[0];
	        if (string.IsNullOrEmpty(path))
		        return null;
	
	        return Recipe.Load(path);
        }

        return null;
    }
    
    /// <summary>
    /// Every call writes a new file named by a fresh GUID, so saving the same recipe twice produces
    /// two files; the full path is returned.
    /// </summary>
    public string SaveToApplicationData(Recipe recipe)
    {
        var recipesPath = Path.Combine(IntegrationUtils.GetAppDataDirectory().FullName, "recipes");
        if (!Directory.Exists(recipesPath))
        {
            Directory.CreateDirectory(recipesPath);
        }
        
        var filePath = Path.Combine(recipesPath, Guid.NewGuid() + ".recipe");
        File.WriteAllText(filePath, recipe.SaveAsXml());

        return filePath;
    }
}
