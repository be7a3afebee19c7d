/*
 * Holds family, size, weight, style, foreground and background as generated reactive properties;
 * the constructor leaves them unset, the controller's SyncModel fills them, and its
 * OnModelPropertyChanged writes changes back.
 */
using Valbera.Core.Plugins.Manifests.Parameters.Font;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Font;

public partial class FontParameterViewModel : ParameterViewModel
{
    public FontParameterViewModel(FontParameter parameter) : base(parameter)
    {
    }

    [Reactive]
    public partial string FontFamily { get; set; }
    
    [Reactive]
    public partial float FontSize { get; set; }
    
    [Reactive]
    public partial string FontWeight { get; set; }
    
    [Reactive]
    public partial string FontStyle { get; set; }
    
    [Reactive]
    public partial string Foreground { get; set; }
    
    [Reactive]
    public partial string Background { get; set; }
}
