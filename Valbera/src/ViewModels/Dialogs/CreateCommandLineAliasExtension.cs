/*
 * Shows a dialog that proposes a command-line alias for a conversion command and lets the user
 * edit the alias name. The edited view model goes back through the callback. Footer buttons open a
 * help page or the alias manager. A validation step asks the caller's predicate whether the name
 * is acceptable and shows a warning if it is not.
 */
using Valbera.Theme.Controls.MessageBox;
using Avalonia.Controls;
using Valbera.Core.Properties;
using Valbera.Core.Utils;
using Valbera.Platform;
using Valbera.Services;
using Valbera.ViewModels.Settings;
using Splat;

namespace Valbera.ViewModels.Dialogs;

public static class CreateCommandLineAliasExtension
{
    public static async Task ShowCreateCommandLineAlias(
        this IMessageBoxService messageBoxService,
        string command, string fromExtension, string toExtension, Func<string, bool> validateName,
        Action<CreateCommandLineAliasViewModel?> callback)
    {
        // Splat's locator returns null if no platform service is registered; the footer lambda
        // dereferences it only when the button is clicked.
        var platformService = Locator.Current.GetService<IPlatformService>();
        var viewModel = new CreateCommandLineAliasViewModel(fromExtension, toExtension, command);
        
        var openManageButton = new MessageBoxFooterButton("Learn More",
            _ => {
                platformService!.OpenWebpage(Resources.CommandLineAliasesUrl);
            });
        
        var manageAliasesButton = new MessageBoxFooterButton("Manage Aliases",
            async void (_) => {
                
                var manageAliasesViewModel = new ManageCommandLineAliasController("ShowCreateCommandLineAlias");
                await manageAliasesViewModel.Show();
            });
        
        var result = await new MessageBoxBuilder(messageBoxService, viewModel)
            .AddFooterButton(openManageButton)
            .AddFooterButton(manageAliasesButton)
            .AddButton(new MessageBoxButton("Create Alias"))
            .Validate(() => {
                // The predicate sees viewModel.Name after the setter has truncated and escaped it,
                // not the raw text the user typed.
                var isValid = validateName(viewModel.Name);
                if (!isValid) 
                    messageBoxService.ShowWarning($"Alias '{viewModel.Name}' is taken.");
                
                return isValid;
            })
            .Show(null);
        
        // A result equal to MessageBoxButton.Close yields null; any other button yields the edited
        // view model.
        callback?.Invoke(result == MessageBoxButton.Close ? null : viewModel);
    }
}
