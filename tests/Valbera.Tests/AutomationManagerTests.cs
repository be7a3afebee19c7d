/*
 * Avalonia headless tests, one per automation type, each creating an item through its manager and
 * removing it again. The files are read back as XML or text: hotkeys.xml under the roaming
 * application data folder, the trigger folders through CoreUtils, and printers.xml in a temp
 * folder with a recording printer service and an HttpListener. The CLI alias script is read from
 * the app data folder. Services come from Splat's Locator, so the app's setup has to have
 * registered IPlatformService and RecipeManager.
 */
using System.Net;
using System.Xml.Linq;
using Avalonia.Headless.XUnit;
using Splat;
using Valbera.Core;
using Recipe = Valbera.Core.Recipes.Recipe;
using Valbera.Core.Recipes;
using Valbera.Integration;
using Valbera.Platform;
using Valbera.Services;

namespace Valbera.Tests;

/// <summary>
/// Each automation manager adds an item and removes it again through the files the app, JalreTix
/// and the platform service share (read here the way those readers read them).
/// </summary>
public class AutomationManagerTests
{
    /// <summary>
    /// The app data folder, where the alias test looks for its scripts.
    /// </summary>
    static string AppData => IntegrationUtils.GetAppDataDirectory().FullName;

    [AvaloniaFact]
    public void A_hotkey_is_written_to_hotkeys_xml_as_JalreTix_reads_it_and_removed_with_its_recipe()
    {
        // Writes to the real user file, which may already hold other hotkeys.
        new HotkeyManager().CreateHotkey("Shout", "Ctrl+Alt+U", "", false, Recipe.FromCommand("upper case", null, new()));

        // JalreTix's Context reads ApplicationData/Valbera/hotkeys.xml: Hotkey elements whose Recipe exists.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valbera", "hotkeys.xml");
        // Matching by Name finds this test's entry among any others, and Assert.Single fails on
        // zero or several matches.
        var entry = Assert.Single(XElement.Load(path).Elements("Hotkey"), e => e.Attribute("Name")?.Value == "Shout");
        Assert.Equal("Ctrl+Alt+U", entry.Attribute("Hotkey")!.Value);
        // The Recipe attribute is a path to a saved recipe file whose name is the hotkey's name.
        var recipe = entry.Attribute("Recipe")!.Value;
        Assert.Equal("Shout", Recipe.Load(recipe).Name);
        Assert.False(bool.Parse(entry.Attribute("RunInAgent")!.Value));

        var manager = new HotkeyManager();
        // A new manager reads the file again; removal works by index in its list.
        manager.RemoveHotkey(Array.FindIndex(manager.GetHotkeys(), h => h.Name == "Shout"));

        Assert.DoesNotContain(XElement.Load(path).Elements("Hotkey"), e => e.Attribute("Name")?.Value == "Shout");
        // Removing the hotkey also deletes its recipe file.
        Assert.False(File.Exists(recipe));
    }

    [AvaloniaFact]
    public void A_trigger_folder_is_made_and_listed_in_folders_xml_for_the_platform_until_removed()
    {
        // The trigger folder is created inside this parent, named after the trigger.
        var parent = Directory.CreateTempSubdirectory("valbera-trigger").FullName;
        var platform = Locator.Current.GetService<IPlatformService>()!;
        var manager = new TriggerFolderManager(platform.GetTriggerFolderService(), Locator.Current.GetService<RecipeManager>()!, platform);

        manager.CreateTrigger("Shout", parent, "", false, Recipe.FromCommand("upper case", null, new()));

        var folder = Path.Combine(parent, "Shout");
        Assert.True(Directory.Exists(folder));
        // Core reads the same file for the folders the platform watches.
        Assert.Contains(folder, CoreUtils.GetTriggerFolders());

        // Removal works by index in the manager's current list.
        manager.RemoveTriggerFolder(Array.FindIndex(manager.GetTriggerFolders(), f => f.Path == folder));

        Assert.DoesNotContain(folder, CoreUtils.GetTriggerFolders());
    }

    [AvaloniaFact]
    public async Task A_virtual_printer_is_written_to_printers_xml_as_JalreTix_reads_it_and_removed()
    {
        // The agent's IPP port, which the manager keeps from printers.xml and waits on.
        using var agent = new HttpListener();
        // A port found free a moment ago that the listener now binds; the same number is written
        // into printers.xml.
        var port = FreePort();
        agent.Prefixes.Add($"http://127.0.0.1:{port}/");
        agent.Start();
        // Answers every request with an empty response so the manager's wait on the port succeeds.
        // GetContextAsync throws once the listener is disposed, and the catch then ends the loop.
        _ = Task.Run(async () =>
        {
            while (agent.IsListening)
            {
                try { var context = await agent.GetContextAsync(); context.Response.Close(); } catch { return; }
            }
        });

        var config = Path.Combine(Directory.CreateTempSubdirectory("valbera-printers").FullName, "printers.xml");
        // The config starts with only the Port attribute and no printers.
        File.WriteAllText(config, $"<Printers Port=\"{port}\" />");
        var printers = new RecordingPrinterService();
        var manager = new VirtualPrinterManager(printers, Locator.Current.GetService<RecipeManager>()!,
            Locator.Current.GetService<IPlatformService>()!, config, Path.GetTempPath());

        // A null result is what the test takes as success.
        Assert.Null(await manager.CreatePrinterAsync("Shout", Path.GetTempPath(), Recipe.FromCommand("upper case", null, new())));

        // JalreTix's PrinterConfig.ReadXml: the root's Port and Printer elements with Id, Name, PrinterName, Recipe.
        var root = XElement.Load(config);
        Assert.Equal(port.ToString(), root.Attribute("Port")!.Value);
        var printer = Assert.Single(root.Elements("Printer"));
        // PrinterName derives the system printer name from the display name "Shout".
        Assert.Equal(VirtualPrinterManager.PrinterName("Shout"), printer.Attribute("PrinterName")!.Value);
        Assert.True(File.Exists(printer.Attribute("Recipe")!.Value));
        // The IPP URL handed to the printer service is built from the configured port and the
        // printer's Id.
        Assert.Equal($"http://127.0.0.1:{port}/ipp/{printer.Attribute("Id")!.Value}", printers.Added[VirtualPrinterManager.PrinterName("Shout")]);

        // Index 0 is the only printer in the file.
        Assert.Null(await manager.RemovePrinterAsync(0));

        Assert.Empty(XElement.Load(config).Elements("Printer"));
        Assert.Empty(printers.Added);
        // Removing the printer also deletes its recipe file.
        Assert.False(File.Exists(printer.Attribute("Recipe")!.Value));
    }

    [AvaloniaFact]
    public void A_command_line_alias_is_a_script_that_runs_the_CLI_on_its_recipe_until_removed()
    {
        // Uses the Windows alias service directly rather than through the platform service.
        var manager = new Valbera.Services.CliAliasManager(new Valbera.Platform.Windows.CliAliasService());

        manager.AddAlias("shout", "/r/shout.recipe");

        // The script sits at aliases/shout.cmd and calls the CLI with the recipe path quoted and
        // %* passing the caller's arguments after -i.
        var script = File.ReadAllText(Path.Combine(AppData, "aliases", "shout.cmd"));
        Assert.Contains("lordaza.exe --recipe \"/r/shout.recipe\" -i %*", script);
        Assert.Contains("shout", manager.GetAliases());

        manager.RemoveAlias("shout");

        Assert.DoesNotContain("shout", manager.GetAliases());
        // After removal the alias is gone both from the list and from AliasExists.
        Assert.False(manager.AliasExists("shout"));
    }

    /// <summary>
    /// Port 0 makes the OS pick a free port, which is read back and released so the HttpListener
    /// can bind it.
    /// </summary>
    static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The system's printers, kept in a list (the host's printer install is Windows').</summary>
    sealed class RecordingPrinterService : IVirtualPrinterService
    {
        public Dictionary<string, string> Added { get; } = new();

        public Task<string?> AddAsync(string printerName, string ippUrl, string userSid, bool elevate = true)
        {
            Added[printerName] = ippUrl;
            return Task.FromResult<string?>(null);
        }

        public Task<string?> RemoveAsync(IReadOnlyCollection<string> printerNames, bool elevate = true)
        {
            foreach (var name in printerNames) Added.Remove(name);
            return Task.FromResult<string?>(null);
        }

        public bool Exists(string printerName) => Added.ContainsKey(printerName);

        public string[] List() => Added.Keys.ToArray();

        public string CurrentUserSid() => "S-1-5-21-0";
    }
}
