/*
 * Shows the create-hotkey dialog. It prefills a view model from the command and file extension and
 * wires a folder picker into it. It then checks the entries before returning the view model
 * through the optional callback. Footer buttons open a help page or the hotkey manager. Validation
 * stops at the first failing check and shows one info message for it.
 */
using Valbera.Theme.Controls.MessageBox;
using Avalonia.Controls;
using Valbera.Core.Properties;
using Valbera.Core.Utils;
using Valbera.Integration.Utils;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.Theme.Utils;
using Valbera.ViewModels.Settings;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Dialogs;

public static class CreateHotkeysExtension
{
    public static async Task ShowCreateHotkey(this IMessageBoxService messageBoxService, string command, string fileExtension, bool isExporter, Action<CreateHotkeyViewModel?>? callback = null)
    {
        var platformService = Locator.Current.GetService<IPlatformService>();
        
        var learnMoreButton = new MessageBoxFooterButton("Learn More",
            _ => {
                platformService!.OpenWebpage(Resources.HotkeysUrl);
            });
        
        var manageHotkeysButton = new MessageBoxFooterButton("Manage Hotkeys",
            void (_) => {
                new ManageHotkeysController().Show();
            });
        
        // An empty OutputDirectory means no output folder was picked, and validation accepts it.
        var hotkeyViewModel = new CreateHotkeyViewModel
        {
            Name = command.Capitalize(),
            OutputDirectory = "",
            FileExtension = fileExtension,
            RunInAgent = true,
            ShowOutputDirectory = !isExporter
        };

        // The picker starts at the desktop; a null or empty result, as from a cancelled picker,
        // leaves the current folder unchanged.
        hotkeyViewModel.OnSelectOutputDirectory = ReactiveCommand.CreateFromTask<Window>(async window =>
        {
            var res = await platformService!.ShowOpenFolderDialogAsync(platformService.GetDesktopPath());
            if (!string.IsNullOrEmpty(res))
                hotkeyViewModel.OutputDirectory = res;
        });
        
        var result = await new MessageBoxBuilder(messageBoxService, hotkeyViewModel)
            .Title("")
            .AddFooterButton(learnMoreButton, manageHotkeysButton)
            .AddButton(MessageBoxButtons.New("Create Hotkey"))
            .Validate(() => {
                
                // The checks run in a fixed order: name, hotkey text, hotkey availability, then
                // output folder. So Verify is only reached with a non-empty hotkey.
                if (string.IsNullOrEmpty(hotkeyViewModel.Name))
                {
                    messageBoxService.ShowInfo("Please specify a name.");
                    return false;
                }
                
                if (string.IsNullOrEmpty(hotkeyViewModel.Hotkey))
                {
                    messageBoxService.ShowInfo("Please specify a hotkey.");
                    return false;
                }
                var windowHandle = platformService!.GetWindowHandle(AvaloniaUtils.GetWindow());
                // A missing window handle counts as unavailable, as does a hotkey that the
                // platform verifier rejects for that window.
                if (!windowHandle.HasValue || !platformService.GetHotkeyVerifier().Verify(hotkeyViewModel.Hotkey, windowHandle.Value))
                {
                    messageBoxService.ShowInfo($"Hotkey '{hotkeyViewModel.Hotkey}' is not available.");
                    return false;
                }
                // An empty folder passes; any typed or picked path must already exist.
                if (!string.IsNullOrEmpty(hotkeyViewModel.OutputDirectory) && !Directory.Exists(hotkeyViewModel.OutputDirectory))
                {
                    messageBoxService.ShowInfo("The selected output folder does not exist.");
                    return false;
                }
                
                return true;
            })
            .Show(null);

            // Close yields null; any other result hands back the view model with the user's
            // entries.
            callback?.Invoke(result == MessageBoxButton.Close ? null : hotkeyViewModel);
    }
}
