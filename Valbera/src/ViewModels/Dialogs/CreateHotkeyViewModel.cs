/*
 * Holds the fields of the create-hotkey dialog; ReactiveUI's source generator gives each Reactive
 * partial property change notification.
 */
using System.Reactive;
using Avalonia.Controls;
using Valbera.Theme.Controls.MessageBox;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Dialogs;

public partial class CreateHotkeyViewModel : MessageBoxViewModel
{
    public CreateHotkeyViewModel()
    {
        ContentTemplateKey = "CreateHotkeyDataTemplate";
    }
    
    /// <summary>
    /// The constructor does not set this; the dialog code assigns it after construction, so it
    /// stays null until then.
    /// </summary>
    public ReactiveCommand<Window, Unit> OnSelectOutputDirectory { get; set; }
    
    [Reactive] 
    public partial bool RunInAgent { get; set; }
    
    [Reactive] 
    public partial string Name { get; set; }

    [Reactive] 
    public partial string Hotkey { get; set; }
    
    [Reactive] 
    public partial string OutputDirectory { get; set; }
    
    [Reactive] 
    public partial string FileExtension { get; set; }
    
    [Reactive] 
    public partial bool ShowOutputDirectory { get; set; }
    
}
