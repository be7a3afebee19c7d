/*
 * Shows the create-trigger-folder dialog, which asks for a name, a parent folder and an optional
 * output folder. The view model goes back through the callback unless the dialog was closed. Two
 * folder-picker commands fill the parent and output fields, and footer buttons open a help page or
 * the trigger-folder manager. Validation checks, in order, the name's characters, the output
 * folder, the parent folder, and that the new folder does not exist yet. It stops at the first
 * failure with one info message.
 */
using Valbera.Theme.Controls.MessageBox;
using Avalonia.Controls;
using Valbera.Core.Properties;
using Valbera.Core.Utils;
using Valbera.Integration.Utils;
using Valbera.Platform;
using Valbera.Services;
using Valbera.Services.Platform;
using Valbera.ViewModels.Settings;
using ReactiveUI;
using Splat;

namespace Valbera.ViewModels.Dialogs;

public static class CreateTriggerFolderExtension
{
    public static async Task ShowCreateTriggerFolder(this IMessageBoxService messageBoxService, string command, string fileExtension, string parentFolder, bool isExporter, Action<CreateTriggerFolderViewModel?>? callback = null)
    {
        var platformService = Locator.Current.GetService<IPlatformService>();
        
        var learnMoreButton = new MessageBoxFooterButton("Learn More",
            _ => {
                platformService!.OpenWebpage(Resources.TriggerFoldersUrl);
            });
        
        var manageTriggerFoldersButton = new MessageBoxFooterButton("Manage Trigger Folders",
            void (_) => {
                new ManageTriggerFoldersController().Show();
            });
        
        var triggerFolderViewModel = new CreateTriggerFolderViewModel
        {
            Name = command.Capitalize(),
            ParentFolder = parentFolder,
            OutputDirectory = "",
            FileExtension = fileExtension,
            RunInAgent = true,
            ShowOutputDirectory = !isExporter
        };

        triggerFolderViewModel.OnSelectOutputDirectory = ReactiveCommand.CreateFromTask<Window>(async window =>
        {
            var res = await platformService!.ShowOpenFolderDialogAsync(platformService.GetDesktopPath());
            if (!string.IsNullOrEmpty(res))
                triggerFolderViewModel.OutputDirectory = res;
        });
        
        // Like the output picker, this one starts at the desktop rather than at the current parent
        // folder, and it ignores an empty or cancelled result.
        triggerFolderViewModel.OnSelectParentFolder = ReactiveCommand.CreateFromTask<Window>(async window =>
        {
            var res = await platformService!.ShowOpenFolderDialogAsync(platformService.GetDesktopPath());
            if (!string.IsNullOrEmpty(res))
                triggerFolderViewModel.ParentFolder = res;
        });
        
        var result = await new MessageBoxBuilder(messageBoxService, triggerFolderViewModel)
            .AddFooterButton(learnMoreButton, manageTriggerFoldersButton)
            .AddButton(MessageBoxButtons.New("Create Trigger"))
            .Validate(() => {
                // Only invalid file-name characters are rejected here; an empty name passes this
                // check.
                if (triggerFolderViewModel.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    messageBoxService.ShowInfo("Invalid characters in name.");
                    return false;
                }
                if (!string.IsNullOrEmpty(triggerFolderViewModel.OutputDirectory) && !Directory.Exists(triggerFolderViewModel.OutputDirectory))
                {
                    messageBoxService.ShowInfo("The selected output folder does not exist.");
                    return false;
                }
                // Unlike the output folder, the parent folder has no exception for an empty value,
                // so it must exist.
                if (!Directory.Exists(triggerFolderViewModel.ParentFolder))
                {
                    messageBoxService.ShowInfo("The selected parent folder does not exist.");
                    return false;
                }
                // For parent C:\Data and name Resize this is C:\Data\Resize. With an empty name,
                // Path.Combine returns the parent itself, which the check above has shown exists.
                // So an empty name is reported as a folder that already exists.
                var combined = Path.Combine(triggerFolderViewModel.ParentFolder, triggerFolderViewModel.Name);
                if (Directory.Exists(Path.Combine(triggerFolderViewModel.ParentFolder, triggerFolderViewModel.Name)))
                {
                    messageBoxService.ShowInfo($"The folder '{combined}' already exists.");
                    return false;
                }
                
                return true;
            })
            .Show(null);

            // Close yields null; any other result returns the view model.
            callback?.Invoke(result == MessageBoxButton.Close ? null : triggerFolderViewModel);
    }
}
