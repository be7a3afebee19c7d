/*
 * Holds the fields of the create-trigger-folder dialog; ReactiveUI's source generator gives each
 * Reactive partial property change notification.
 */
using System.Reactive;
using Avalonia.Controls;
using Valbera.Theme.Controls.MessageBox;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Dialogs;

public partial class CreateTriggerFolderViewModel : MessageBoxViewModel
{
    public CreateTriggerFolderViewModel()
    {
        ContentTemplateKey = "CreateTriggerFolderDataTemplate";
    }
    
    /// <summary>
    /// The constructor leaves both picker commands null; the dialog code assigns them before the
    /// dialog is shown.
    /// </summary>
    public ReactiveCommand<Window, Unit> OnSelectOutputDirectory { get; set; }
    public ReactiveCommand<Window, Unit> OnSelectParentFolder { get; set; }
    
    [Reactive] 
    public partial bool ShowOutputDirectory { get; set; }

    [Reactive] 
    public partial bool RunInAgent { get; set; }
    
    [Reactive] 
    public partial string Name { get; set; }

    [Reactive] 
    public partial string ParentFolder { get; set; }
    
    [Reactive] 
    public partial string OutputDirectory { get; set; }
    
    [Reactive]
    public partial string FileExtension { get; set; }
}
