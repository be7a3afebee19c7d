/*
 * Shows the create-shortcut dialog, prefilling a view model with a shortened, capitalized name,
 * the given output directory and the extension. The view model goes back through the callback
 * unless the dialog was closed. Unlike the hotkey and trigger-folder dialogs, this one requires an
 * output directory: validation only accepts a directory that exists.
 */
using System.Runtime.InteropServices;
using Valbera.Theme.Controls.MessageBox;
using Avalonia.Controls;
using Valbera.Core.Properties;
using Valbera.Core.Utils;
using Valbera.Integration.Utils;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Dialogs;

public static class CreateShortcutExtension
{
    public static async Task ShowCreateShortcut(this IMessageBoxService messageBoxService, string command, string fileExtension, string outputDirectory, bool isExporter, Action<CreateShortcutViewModel?>? callback = null)
    {
        var platformService = Locator.Current.GetService<IPlatformService>();
        
        var learnMoreButton = new MessageBoxFooterButton("Learn More",
            _ => {
                platformService!.OpenWebpage(Resources.ShortcutsUrl);
            });
        
        // The name keeps at most 50 characters of the command before capitalizing; the
        // output-directory field is hidden for exporters.
        var viewModel = new CreateShortcutViewModel
        {
            Name = command.Substring(0, Math.Min(command.Length, 50)).Capitalize(),
            OutputDirectory = outputDirectory,
            FileExtension = fileExtension,
            RunInAgent = true,
            ShowOutputDirectory = !isExporter
        };

        // The agent option starts true but is turned off on any platform other than Windows.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            viewModel.RunInAgent = false;
            
        viewModel.OnSelectOutputDirectory = ReactiveCommand.CreateFromTask<Window>(async window =>
        {
            var res = await platformService!.ShowOpenFolderDialogAsync(platformService.GetDesktopPath());
            if (!string.IsNullOrEmpty(res))
                viewModel.OutputDirectory = res;
        });
        
        var result = await new MessageBoxBuilder(messageBoxService, viewModel)
            .AddFooterButton(learnMoreButton)
            .AddButton(MessageBoxButtons.New("Create Shortcut"))
            .Validate(() => {
                // Directory.Exists returns false for an empty or null path, so an empty output
                // directory also fails here.
                if (!Directory.Exists(viewModel.OutputDirectory))
                {
                    messageBoxService.ShowInfo("The selected output directory does not exist.");
                    return false;
                }
                return true;
            })
            .Show(null);

            // Close yields null; otherwise the view model is returned.
            callback?.Invoke(result == MessageBoxButton.Close ? null : viewModel);
    }
}
