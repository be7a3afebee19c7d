/*
 * Keeps a list of hotkey entries, each tying a key combination to a recipe file saved under the
 * application data folder, and persists the list as hotkeys.xml in that folder. The constructor
 * loads the file. CreateHotkey saves the recipe, reloads the file, appends the entry and rewrites
 * the whole file. RemoveHotkey deletes the entry's recipe file and rewrites the file. Both reading
 * and writing drop entries whose recipe file no longer exists, so the list shrinks whenever recipe
 * files disappear. ReadXml sets _readFailed, and CreateHotkey checks it before writing anything.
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

public class HotkeyManager
{
    private readonly RecipeManager _recipeManager;
    private readonly IPlatformService _platformService;
    /// <summary>
    /// True only after the last ReadXml threw while hotkeys.xml existed; a missing file counts as
    /// an empty list, not a failure.
    /// </summary>
    private bool _readFailed;

    /// <summary>
    /// Resolves both dependencies from the Splat locator; the null-forgiving operators mean nothing
    /// here checks that they were registered.
    /// </summary>
    public HotkeyManager()
	    : this(Locator.Current.GetService<RecipeManager>()!, Locator.Current.GetService<IPlatformService>()!)
    {
    }

    /// <summary>
    /// Each successful ReadXml replaces this list with a new one, so references taken earlier no
    /// longer see later changes.
    /// </summary>
    public List<HotkeyConfig> Configs = new();

    private HotkeyManager(RecipeManager recipeManager, IPlatformService platformService)
    {
        _recipeManager = recipeManager;
        _platformService = platformService;
        
        ReadXml();
    }
    
    public void CreateHotkey(string name, string hotkey, string outputFolder, bool runInAgent, Recipe recipe)
    {
        // An empty or null output folder becomes the literal "<Directory>" text, stored on the
        // recipe as is.
        outputFolder = string.IsNullOrEmpty(outputFolder) ? "<Directory>" : outputFolder;

	    recipe.Name = name;
	    recipe.OutputDirectory = outputFolder;
	    
        // Changes the caller's recipe object itself, then saves it to a new file; the returned
        // full path is what the entry stores.
        var recipePath = _recipeManager.SaveToApplicationData(recipe);

        // Reloading before appending makes the write below start from what is on disk now, not
        // from the list loaded at construction.
        ReadXml();
        if (_readFailed)
        {
            throw new InvalidDataException($"Could not read {ConfigPath}; hotkey was not added.");
        }
        Configs.Add(new HotkeyConfig
        {
	        Hotkey = hotkey,
	        Recipe = recipePath,
	        Name = name,
	        RunInAgent = runInAgent
        });
	    WriteXml();

        // The agent is set up only after the file has been written.
        if (runInAgent)
        {
	        _platformService.SetupAgent();
        }
    }

    private string ConfigPath => Path.Combine(IntegrationUtils.GetAppDataDirectory().FullName, "hotkeys.xml");

    private void ReadXml()
    {
        _readFailed = false;
        try
        {
            // Any failure here, including a missing file or a RunInAgent value that bool.Parse
            // rejects, is swallowed and the previous list is kept; a file that exists but cannot
            // be read is noted, so CreateHotkey does not write over it.
            XElement doc = XElement.Load(ConfigPath);
            // Entries with no Recipe attribute are dropped as well, since File.Exists(null) is
            // false; Name and Hotkey may come back null, and a missing RunInAgent reads as true.
            Configs = doc.Elements("Hotkey")
                .Select(e => new HotkeyConfig
                {
                    Name = e.Attribute("Name")?.Value,
                    Hotkey = e.Attribute("Hotkey")?.Value,
                    Recipe = e.Attribute("Recipe")?.Value,
                    RunInAgent = bool.Parse(e.Attribute("RunInAgent")?.Value ?? "true"),
                })
                .Where(e => File.Exists(e.Recipe))
                .ToList();
        }
        catch(Exception)
        {
            // When the file does not exist, the flag stays false and Configs keeps its old
            // contents, so the next WriteXml creates the file.
            _readFailed = File.Exists(ConfigPath);
        }
    }

    private void WriteXml()
    {
        // Rebuilds the whole file from Configs and filters out entries with missing recipe files
        // again; XAttribute writes the bool as "true" or "false", which bool.Parse in ReadXml
        // accepts.
        var doc = new XDocument
        (
            new XElement("Hotkeys",
                Configs.Where(e => File.Exists(e.Recipe)).Select(e => new XElement("Hotkey",
                    new XAttribute("Name", e.Name ?? ""),
                    new XAttribute("Hotkey", e.Hotkey),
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
    /// selectedIndex indexes Configs as it stands now; an index out of range throws
    /// ArgumentOutOfRangeException before any file is deleted.
    /// </summary>
    public void RemoveHotkey(int selectedIndex)
    {
	    var hotkey = Configs[selectedIndex];
	    
	    // Remove recipe
	    if (File.Exists(hotkey.Recipe))
	    {
		    File.Delete(hotkey.Recipe);
	    }
	    
	    Configs.RemoveAt(selectedIndex);
	    
	    WriteXml();
    }

    /// <summary>
    /// Returns a copy, so callers cannot add or remove entries through it.
    /// </summary>
    public HotkeyConfig[] GetHotkeys() => Configs.ToArray();
}

/// <summary>
/// One entry, mirroring the attributes of a Hotkey element in hotkeys.xml.
/// </summary>
public class HotkeyConfig
{
    public string? Name { get; set; }
    public string? Hotkey { get; set; }
    public string? Recipe { get; set; }
    public bool RunInAgent { get; set; }
}
