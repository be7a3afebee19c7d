/*
 * Builds the Automate popup menu for one recipe and carries out each choice: a desktop shortcut,
 * hotkey, trigger folder, virtual printer, command line alias or command line script, or saving
 * the recipe. Each handler gathers hints from the current inputs and job outputs and opens a
 * dialog through the message box service. On a non-null result it hands the recipe to the matching
 * manager and records a telemetry event. Outside design mode, every service is resolved from the
 * Splat locator at construction, so the services must be registered before a controller is
 * created.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Valbera.Core.Recipes;
using Valbera.Core.Telemetry;
using Valbera.Integration;
using Valbera.Integration.Utils;
using Valbera.Platform;
using Valbera.Services;
using Valbera.ViewModels.Dialogs;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Menu;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Utils;
using Splat;

namespace Valbera.ViewModels.Main.Jobs;

public class AutomationController
{
    private readonly Recipe _recipe;
    private readonly JobsViewModel _jobsViewModel;
    
    [Locate]
    private readonly IPlatformService _platformService;

    [Locate]
    private readonly InputController _inputController;

    [Locate]
    private readonly IMessageBoxService _messageBoxService;

    [Locate]
    private readonly HotkeyManager _hotkeyManager;

    [Locate]
    private readonly IHotkeyVerifier _hotkeyVerifier;

    [Locate]
    private readonly ShortcutManager _shortcutManager;

    [Locate]
    private readonly TriggerFolderManager _triggerFolderManager;

    [Locate]
    private readonly VirtualPrinterManager _virtualPrinterManager;

    [Locate]
    private readonly IShowLoading _showLoading;

    [Locate]
    private readonly RecipeManager _recipeManager;

    [Locate]
    private readonly ITelemetryService _telemetryService;

    [Locate] 
    private readonly CliAliasManager _cliAliasManager;
    
    /// <summary>
    /// Runs the parameterless constructor first, so the services are resolved before the recipe and
    /// jobs view model are stored.
    /// </summary>
    public AutomationController(Recipe recipe, JobsViewModel jobsViewModel)
        : this()
    {
        _recipe = recipe;
        _jobsViewModel = jobsViewModel;
    }

    /// <summary>
    /// In design mode nothing is resolved and every service field stays null; this form also leaves
    /// the recipe and jobs view model null.
    /// </summary>
    public AutomationController()
    {
        if (!Design.IsDesignMode)
        {
            _platformService = Locator.Current.GetService<IPlatformService>()!;
            _inputController = Locator.Current.GetService<InputController>()!;
            _messageBoxService = Locator.Current.GetService<IMessageBoxService>()!;
            _hotkeyManager = Locator.Current.GetService<HotkeyManager>()!;
            _hotkeyVerifier = Locator.Current.GetService<IHotkeyVerifier>()!;
            _shortcutManager = Locator.Current.GetService<ShortcutManager>()!;
            _triggerFolderManager = Locator.Current.GetService<TriggerFolderManager>()!;
            _virtualPrinterManager = Locator.Current.GetService<VirtualPrinterManager>()!;
            _showLoading = Locator.Current.GetService<IShowLoading>()!;
            _recipeManager = Locator.Current.GetService<RecipeManager>()!;
            _telemetryService = Locator.Current.GetService<ITelemetryService>()!;
            _cliAliasManager = Locator.Current.GetService<CliAliasManager>()!;
        }
    }

    /// <summary>
    /// Items keep a fixed order, and each platform-dependent entry is added only when the platform
    /// service reports its feature. The script entry needs a simple recipe, and Save Recipe is
    /// always added last. The menu opens above the sender control.
    /// </summary>
    public void OnAutomateMenu(Control sender)
    {
        var flyout = new MenuFlyout();
        var items = new List<MenuItemViewModel>();
        if (_platformService.HasFeature(Feature.Shortcuts))
        {
            items.Add(new("Desktop Shortcut", OnCreateShortcut));
        }

        if (_platformService.HasFeature(Feature.Hotkeys))
        {
            items.Add(new("Hotkey", OnCreateHotkey));
        }

        if (_platformService.HasFeature(Feature.TriggerFolders))
        {
            items.Add(new("Trigger Folder", OnCreateTriggerFolder));
        }

        if (_platformService.HasFeature(Feature.VirtualPrinters))
        {
            items.Add(new("Virtual Printer", OnCreateVirtualPrinter));
        }

        if (_platformService.HasFeature(Feature.CliAlias))
        {
            items.Add(new("Command Line Alias", OnCommandLineAlias));
        }

        if (_recipe.IsSimple())
        {
            items.Add(new("Command Line Script", OnCommandLineScript));
        }

        items.Add(new("Save Recipe", OnSaveRecipe));

        flyout.ItemsSource = items.ToArray();
        flyout.Placement = PlacementMode.Top;
        flyout.ShowAt(sender);
    }

    private Task OnSaveRecipe()
    {
        return _recipeManager.Save(_recipe);
    }
    
    private async Task OnCreateShortcut()
    {
        // The default "*" stands for any file type. A dotted extension is used only when there is
        // exactly one input extension of at most four characters: ["pdf"] gives ".pdf" and
        // ["jpeg"] gives ".jpeg", but ["jpg","png"] or a five-letter extension keep "*".
        var extension = "*";
        var extensions = _inputController.Extensions;
        if (extensions.Length == 1 && extensions[0].Length <= 4)
        {
            extension = "." + extensions[0];
        }

        var isExporter = _recipe.IsExporter();
       await CreateShortcutExtension.ShowCreateShortcut(_messageBoxService, _recipe.Name, extension, _recipe.OutputDirectory, isExporter, async result =>
        {
            // A null result creates nothing, and the telemetry event is tracked only after
            // CreateShortcut has completed.
            if (result != null)
            {
               await _shortcutManager.CreateShortcut(result.Name, result.OutputDirectory, result.RunInAgent, _recipe);
               _telemetryService.TrackEvent("recipe_created", default);
            }
        });
    }

    private async Task OnCreateHotkey()
    {
        // This is the same extension hint as in the shortcut dialog.
        var extension = "*";
        var extensions = _inputController.Extensions;
        if (extensions.Length == 1 && extensions[0].Length <= 4)
        {
            extension = "." + extensions[0];
        }

        var isExporter = _recipe.IsExporter();
        await CreateHotkeysExtension.ShowCreateHotkey(_messageBoxService, _recipe.Name, extension, isExporter, result =>
        {
            // Unlike the other dialogs, this one also ignores a result whose name or hotkey is
            // empty.
            if (result != null && !string.IsNullOrEmpty(result.Name) && !string.IsNullOrEmpty(result.Hotkey))
            {
                _hotkeyManager.CreateHotkey(result.Name, result.Hotkey, result.OutputDirectory, result.RunInAgent, _recipe);
                _telemetryService.TrackEvent("hotkey_created", default);
            }
        });
    }

    private async Task OnCreateTriggerFolder()
    {
        // This is the same extension hint again; the dialog is also given the desktop path from
        // the platform service.
        var extension = "*";
        var extensions = _inputController.Extensions;
        if (extensions.Length == 1 && extensions[0].Length <= 4)
        {
            extension = "." + extensions[0];
        }

        var isExporter = _recipe.IsExporter();
        await CreateTriggerFolderExtension.ShowCreateTriggerFolder(_messageBoxService, _recipe.Name, extension, _platformService.GetDesktopPath(), isExporter, result =>
        {
            if (result != null)
            {
                _triggerFolderManager.CreateTrigger(result.Name, result.ParentFolder, result.OutputDirectory, result.RunInAgent, _recipe);
                _telemetryService.TrackEvent("trigger_folder_created", default);
            }
        });
    }

    private async Task OnCreateVirtualPrinter()
    {
        // A recipe that itself prints to one of these virtual printers is refused before the
        // dialog opens.
        if (VirtualPrinterManager.PrintsToVirtualPrinter(_recipe))
        {
            await _messageBoxService.ShowInfo(
                "This recipe prints to a Valbera virtual printer, so it can't be one.");
            return;
        }

        // The PDF check delegate is replaced by null when there is at least one input extension,
        // every input extension is "pdf" in any case, and some job has output files. For example,
        // inputs ["PDF"] with one finished job skip the check, while no inputs, or ["pdf","docx"],
        // keep it.
        var skipPdfCheck = _inputController.Extensions.Length > 0
            && _inputController.Extensions.All(e => string.Equals(e, "pdf", StringComparison.OrdinalIgnoreCase))
            && _jobsViewModel.Jobs.Any(j => j.OutputFiles.Any());
        var result = await CreateVirtualPrinterExtension.ShowCreateVirtualPrinter(
            _messageBoxService,
            _recipe.Name,
            _recipe.IsExporter(),
            skipPdfCheck ? null : ct => VirtualPrinterPdfCheck.CheckAsync(_recipe, ct),
            _virtualPrinterManager.ValidateName);
        // A null result ends the method here, with no printer created and no message shown.
        if (result == null)
        {
            return;
        }

        string? error;
        // The loading indicator is disposed when the using block ends, before any message box is
        // shown.
        using (_showLoading.ShowLoading("Adding the printer…"))
        {
            error = await _virtualPrinterManager.CreatePrinterAsync(
                result.Name,
                result.OutputDirectory,
                _recipe);
        }

        // A non-null string from CreatePrinterAsync is the failure reason and is appended to the
        // message; null means the printer was added.
        if (error != null)
        {
            await _messageBoxService.ShowInfo(
                "The printer was not created. " + error);
            return;
        }

        _telemetryService.TrackEvent("virtual_printer_created", default);
        // The printer name shown to the user comes from PrinterName, applied to the name entered
        // in the dialog.
        await _messageBoxService.ShowInfo(
            "“" + VirtualPrinterManager.PrinterName(result.Name) + "” is ready. Print to it from any program.");
    }

    private async Task OnCommandLineAlias()
    {
        // The source extension stays "?" when there is no input item; otherwise it is taken from
        // the first input item's path.
        string fromExtension = "?";
        var item = _inputController.InputSource.Items.FirstOrDefault();
        if (item != null)
        {
            fromExtension = FileUtils.GetExtension(item.FullPath);
        }
        
        string toExtension = "?";
        // This takes the first output file across all jobs in order, not one file per job; with no
        // outputs the target stays "?".
        var job = _jobsViewModel.Jobs.SelectMany(e => e.OutputFiles).FirstOrDefault();
        if (job != null)
        {
            toExtension = FileUtils.GetExtension(job.FullName);
        }

        // The validator given to the dialog accepts an alias only when the alias manager does not
        // already have it.
        await CreateCommandLineAliasExtension.ShowCreateCommandLineAlias(_messageBoxService, _recipe.Name, fromExtension, toExtension, alias => !_cliAliasManager.AliasExists(alias), result =>
        {
            if (result != null)
            {
                // The recipe is saved to application data first, and the path that call returns is
                // the one the alias is registered with.
                var path = _recipeManager.SaveToApplicationData(_recipe);
                _cliAliasManager.AddAlias(result.Name, path!);
                _telemetryService.TrackEvent("cli_alias_created", default);
            }
        });
    }

    private async Task OnCommandLineScript()
    {
        // The dialog receives the script text produced by the recipe; the menu offers this entry
        // only for simple recipes.
        await CreateCommandLineScriptExtension.ShowCreateCommandLineScript(_messageBoxService, _recipe.SaveAsScript());
    }
}
