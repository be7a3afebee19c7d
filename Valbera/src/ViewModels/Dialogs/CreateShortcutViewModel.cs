/*
 * Holds the fields of the create-shortcut dialog; each Reactive partial property gets generated
 * change notification, and the constructor only sets the template key.
 */
using System.Reactive;
using Avalonia.Controls;
using Valbera.Theme.Controls.MessageBox;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Dialogs;

public partial class CreateShortcutViewModel : MessageBoxViewModel
{
    public CreateShortcutViewModel()
    {
        ContentTemplateKey = "CreateShortcutDataTemplate";
    }
    
    /// <summary>
    /// Stays null until the dialog code assigns the folder-picker command.
    /// </summary>
    public ReactiveCommand<Window, Unit> OnSelectOutputDirectory { get; set; }
    
    [Reactive] 
    public partial bool RunInAgent { get; set; }
    
    [Reactive] 
    public partial string Name { get; set; }
    
    [Reactive] 
    public partial string OutputDirectory { get; set; }
    
    [Reactive] 
    public partial string FileExtension { get; set; }
    
    [Reactive] 
    public partial bool ShowOutputDirectory { get; set; }
    
}
