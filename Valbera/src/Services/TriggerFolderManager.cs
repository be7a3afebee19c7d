/*
 * Maintains trigger folders. Each is a directory created under a chosen parent folder and named
 * after the trigger, linked to a recipe saved in application data and listed in folders.xml there.
 * The constructor loads the list. CreateTrigger reloads the file, appends the entry, creates the
 * directory, sets its icon and rewrites the file. RemoveTriggerFolder deletes the recipe file,
 * removes the icon and rewrites the file. Both reading and writing keep only entries whose
 * directory and recipe file still exist. _readFailed carries the result of the last read into
 * CreateTrigger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Security.Cryptography;
using System.Xml.Linq;
using Valbera.Core;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Platform;
using Valbera.Theme.Controls.MessageBox;
using ReactiveUI;
using Splat;

namespace Valbera.Services;

public class TriggerFolderManager
{
    private readonly ITriggerFolderService _triggerFolderService;
    private readonly RecipeManager _recipeManager;
    private readonly IPlatformService _platformService;
    /// <summary>
    /// True only when the last ReadXml threw while folders.xml existed.
    /// </summary>
    private bool _readFailed;

    public TriggerFolderManager(ITriggerFolderService triggerFolderService)
	    : this(triggerFolderService, Locator.Current.GetService<RecipeManager>()!, Locator.Current.GetService<IPlatformService>()!)
    {
    }

    /// <summary>
    /// Private; outside code sees only the copies from GetTriggerFolders.
    /// </summary>
    private List<FolderConfig> Configs = new();

    /// <summary>
    /// Public, so callers can supply all three dependencies instead of resolving them from the
    /// locator.
    /// </summary>
    public TriggerFolderManager(ITriggerFolderService triggerFolderService, RecipeManager recipeManager, IPlatformService platformService)
    {
        _triggerFolderService = triggerFolderService;
        _recipeManager = recipeManager;
        _platformService = platformService;
        
        ReadXml();
    }
    
    public void CreateTrigger(string name, string parentFolder, string outputFolder, bool runInAgent, Recipe recipe)
    {
        // An empty or null output folder becomes the literal "<Directory>" text.
        outputFolder = string.IsNullOrEmpty(outputFolder) ? "<Directory>" : outputFolder;

	    recipe.Name = name;
	    recipe.OutputDirectory = outputFolder;
	    
        // The recipe object is changed in place and saved to a new GUID-named file, whose path the
        // entry stores.
        var recipePath = _recipeManager.SaveToApplicationData(recipe);

        // Reloads so the write below starts from the current file contents.
        ReadXml();
        if (_readFailed)
        {
            throw new InvalidDataException($"Could not read {ConfigPath}; trigger folder was not added.");
        }
        // With parent "/home/u/Desktop" and name "Invoices" this gives "/home/u/Desktop/Invoices";
        // if name is itself a rooted path, Path.Combine returns name alone.
        var path = Path.Combine(parentFolder, name);
        Configs.Add(new FolderConfig
        {
	        Path = path,
	        Recipe = recipePath,
	        Name = name,
	        RunInAgent = runInAgent
        });
	    // CreateDirectory also succeeds when the directory already exists, so an existing folder
	    // is taken over.
	    Directory.CreateDirectory(path);
	    _triggerFolderService.SetFolderIcon(path);
	    // Must come after the directory is created, because WriteXml drops entries whose Path does
	    // not exist, and the new entry would vanish.
	    WriteXml();

        if (runInAgent)
        {
	        _platformService.SetupAgent();
        }
    }

    private string ConfigPath => Path.Combine(IntegrationUtils.GetAppDataDirectory().FullName, "folders.xml");

    /// <summary>
    /// A missing or malformed file is swallowed and leaves the current list as it was; a file
    /// that exists but cannot be read is noted, so CreateTrigger does not write over it.
    /// </summary>
    private void ReadXml()
    {
        _readFailed = false;
        try
        {
            XElement doc = XElement.Load(ConfigPath);
            // Entries missing Path or Recipe fail the existence checks and are dropped; a missing
            // RunInAgent reads as true.
            Configs = doc.Elements("Folder")
                .Select(e => new FolderConfig
                {
                    Name = e.Attribute("Name")?.Value,
                    Path = e.Attribute("Path")?.Value,
                    Recipe = e.Attribute("Recipe")?.Value,
                    RunInAgent = bool.Parse(e.Attribute("RunInAgent")?.Value ?? "true"),
                })
                .Where(e => Directory.Exists(e.Path) && File.Exists(e.Recipe))
                .ToList();
        }
        catch(Exception)
        {
            // A missing file leaves the flag false and Configs unchanged.
            _readFailed = File.Exists(ConfigPath);
        }
    }

    private void WriteXml()
    {
        // Applies the same existence filter as ReadXml, so a folder deleted outside the app leaves
        // the file on the next write.
        var doc = new XDocument
        (
            new XElement("Folders",
                Configs.Where(e => Directory.Exists(e.Path) && File.Exists(e.Recipe)).Select(e => new XElement("Folder",
                    new XAttribute("Name", e.Name ?? ""),
                    new XAttribute("Path", e.Path),
                    new XAttribute("Recipe", e.Recipe),
                    new XAttribute("RunInAgent", e.RunInAgent)
                ))
            )
        );
        
        // Avoid annoying no 'trailing whitespaces'
        using var memoryStream = new MemoryStream();
        doc.Save(memoryStream, SaveOptions.None);
    
        // Write the content to the actual file
        var xmlBytes = memoryStream.ToArray();
        File.WriteAllBytes(ConfigPath, xmlBytes);
    }
    
    /// <summary>
    /// Removes the entry, its recipe file and its icon, but does not delete the directory itself;
    /// an index out of range throws before anything changes.
    /// </summary>
    public void RemoveTriggerFolder(int selectedIndex)
    {
	    var trigger = Configs[selectedIndex];
	    
	    // Remove recipe
	    if (File.Exists(trigger.Recipe))
	    {
		    File.Delete(trigger.Recipe);
	    }
	    
	    _triggerFolderService.RemoveFolderIcon(trigger.Path);
	    Configs.RemoveAt(selectedIndex);
	    
	    WriteXml();
    }

    public FolderConfig[] GetTriggerFolders() => Configs.ToArray();
}

/// <summary>
/// One entry, mirroring the attributes of a Folder element in folders.xml.
/// </summary>
public class FolderConfig
{
    public string? Name { get; set; }
    public string? Path { get; set; }
    public string? Recipe { get; set; }
    public bool RunInAgent { get; set; }
}
