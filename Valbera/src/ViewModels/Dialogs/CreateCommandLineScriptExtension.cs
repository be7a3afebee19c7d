/*
 * Shows a dialog displaying a generated command-line script. One footer button opens a help page
 * and another copies the script to the clipboard. The dialog is awaited, but which button closed
 * it is ignored.
 */
using Valbera.Theme.Controls.MessageBox;
using Avalonia.Controls;
using Valbera.Core.Properties;
using Valbera.Core.Utils;
using Valbera.Platform;
using Valbera.Theme.Utils;
using Valbera.ViewModels.Input;
using Valbera.ViewModels.Settings;
using Splat;

namespace Valbera.ViewModels.Dialogs;

public static class CreateCommandLineScriptExtension
{
    public static async Task ShowCreateCommandLineScript(this IMessageBoxService messageBoxService, string script)
    {
        var platformService = Locator.Current.GetService<IPlatformService>();
        
        var openManageButton = new MessageBoxFooterButton("Learn More",
            _ => {
                platformService!.OpenWebpage(Resources.CommandLineToolsUrl);
            });
        
        var manageAliasesButton = new MessageBoxFooterButton("Copy to Clipboard",
            async void (_) => {
                // If there is no window or no clipboard, the click does nothing and shows no
                // message.
                var clipboard = AvaloniaUtils.GetWindow()?.Clipboard;
                if (clipboard != null)
                    await BusyTolerantClipboard.SetTextRetryingAsync(clipboard, script);
            });

        var viewModel = new CreateCommandLineScriptViewModel(script);
        // Only an Ok button is offered, so nothing is handed back to the caller.
        await new MessageBoxBuilder(messageBoxService, viewModel)
            .AddFooterButton(openManageButton)
            .AddFooterButton(manageAliasesButton)
            .AddButton(MessageBoxButton.Ok)
            .Show(null);
    }
}
