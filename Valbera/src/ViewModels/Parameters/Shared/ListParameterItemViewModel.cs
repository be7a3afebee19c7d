/*
 * One selectable entry of a list parameter. Title, Subtitle and HelpTooltip raise change
 * notifications, while Id and ShowIfExpression are plain values set when the controller creates
 * the item.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Shared;

public partial class ListParameterItemViewModel : ViewModelBase
{
    public string Id { get; set; }
    
    [SuppressMessage("ReSharper", "PartialMethodWithSinglePart")]
    [Reactive]
    public partial string Title { get; set; }
    
    [SuppressMessage("ReSharper", "PartialMethodWithSinglePart")]
    [Reactive]
    public partial string Subtitle { get; set; }
    
    
    [SuppressMessage("ReSharper", "PartialMethodWithSinglePart")]
    [Reactive]
    public partial string HelpTooltip { get; set; }

    public string? ShowIfExpression { get; set; }

    /// <summary>
    /// Returns Title, so the item shows as its title when converted to text.
    /// </summary>
    public override string ToString()
    {
        return Title;
    }
}
