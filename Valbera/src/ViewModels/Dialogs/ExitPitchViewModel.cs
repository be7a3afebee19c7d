/*
 * Builds and shows two modal exit dialogs through the message box service, each pairing a view
 * model with a content template key and returning whether the user picked the affirmative button.
 * The pitch dialog also carries file-type and skill counts, plus a footer link that opens a
 * webpage through the platform service resolved from the Splat locator.
 */
using Valbera.Theme;
using Valbera.Theme.Controls.MessageBox;
using System;
using System.Threading.Tasks;

namespace Valbera.ViewModels.Dialogs;

public class ExitPitchViewModel : MessageBoxViewModel
{
    public int Skills { get; set; }

    public int FileTypes { get; set; }
    
    public string Command { get; set; }
}

public static class ExitPitchExtension
{
    public static async Task<bool> ShowExitPitch(this IMessageBoxService messageBoxService,string lastCommand,int fileTypes, int skills)
    {
        var platformService = Splat.Locator.Current.GetService<Valbera.Platform.IPlatformService>();
        
        ExitPitchViewModel model = new ExitPitchViewModel() {Skills = skills,FileTypes = fileTypes,Command = lastCommand, ContentTemplateKey = "ExitPitchDataTemplate"};
        MessageBoxButton register = new MessageBoxButton("Register",true);
        MessageBoxButton exit = new MessageBoxButton("Exit",false);
        var selectedBtn = await new MessageBoxBuilder(messageBoxService,model).AddFooterButton(new MessageBoxFooterButton("Learn More",_ =>
            {
                platformService.OpenWebpage(Valbera.Core.Properties.Resources.LearnMoreUrl);
            })).AddButton(register).AddButton(exit).Icon(new ValberaIcon()).Show();

        // The result comes from comparing against the button instance created above, so any other
        // outcome, such as Exit, yields false.
        return selectedBtn == register;
    }
    
    public static async Task<bool> ShowExitRescue(this IMessageBoxService messageBoxService,string lastCommand)
    {
        // Unlike the pitch dialog, this one has no footer link, and its model carries only the
        // last command.
        ExitRescueViewModel model = new ExitRescueViewModel() {Command = lastCommand, ContentTemplateKey = "ExitRescueDataTemplate"};
        MessageBoxButton senTosendUs = new MessageBoxButton("Send us the file",true);
        MessageBoxButton exit = new MessageBoxButton("Exit",false);
        var selectedBtn = await new MessageBoxBuilder(messageBoxService,model).AddButton(senTosendUs).AddButton(exit).Icon(new ValberaIcon()).Show();
        return selectedBtn == senTosendUs;
    }
    
}
