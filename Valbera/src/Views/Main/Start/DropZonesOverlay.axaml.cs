using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace Valbera.Views.Main.Start;

/// <summary>
/// An overlay UserControl that provides global drop zones.
/// It binds specific drop zones to six recommended actions from the data context.
/// </summary>
public partial class DropZonesOverlay : UserControl
{
    /// <summary>
    /// Backing field for the command to execute when a file is dropped.
    /// </summary>
    private ICommand _dropCommand;

    /// <summary>
    /// Gets or sets the command to execute when a file is dropped onto one of the overlay zones.
    /// </summary>
    public ICommand DropCommand 
    {
        get => _dropCommand;
        set => SetAndRaise(DropCommandProperty, ref _dropCommand, value);
    }

    /// <summary>
    /// Direct property registration for the DropCommand.
    /// </summary>
    public static readonly DirectProperty<DropZonesOverlay, ICommand> DropCommandProperty =
        AvaloniaProperty.RegisterDirect<DropZonesOverlay, ICommand>(
            nameof(DropCommand),
            o => o.DropCommand,
            (o, v) => o.DropCommand = v);

    /// <summary>
    /// Initializes a new instance of the <see cref="DropZonesOverlay"/> class.
    /// </summary>
    public DropZonesOverlay()
    {
        InitializeComponent();
    }
}
