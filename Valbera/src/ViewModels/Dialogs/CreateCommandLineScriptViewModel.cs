/*
 * Carries the script text for the script dialog and names the data template that renders it.
 */
using Valbera.Theme.Controls.MessageBox;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Dialogs;

public partial class CreateCommandLineScriptViewModel : MessageBoxViewModel
{
    public CreateCommandLineScriptViewModel(string script)
    {
        Script = script;
        ContentTemplateKey = "CreateCommandLineScriptDataTemplate";
    }

    [Reactive] 
    public partial string Script { get; set; }
}
