/*
 * A button control that stores two bindable values, a step index and an insert command, as
 * Avalonia direct properties backed by private fields. Both setters go through SetAndRaise, so
 * bindings and styles are notified when either value changes.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;

namespace Valbera.Views.Shared;

public partial class RecipeArrow : Button
{
    public RecipeArrow()
    {
        // Loads the control's XAML markup.
        this.InitializeComponent();
    }

    private int _stepIndex;

    public int StepIndex
    {
        get => _stepIndex;
        // SetAndRaise writes the field and raises a change notification only when the new value
        // differs.
        set => SetAndRaise(StepIndexProperty, ref _stepIndex, value);
    }

    /// <summary>
    /// The lambdas route property-system reads and writes through the CLR property, so the value
    /// lives in _stepIndex.
    /// </summary>
    public static readonly DirectProperty<RecipeArrow, int> StepIndexProperty = AvaloniaProperty.RegisterDirect<RecipeArrow, int>(
        nameof(StepIndex),
        o => o.StepIndex,
        (o, v) => o.StepIndex = v);

    private ICommand? _insertCommand;

    public ICommand? InsertCommand
    {
        get => _insertCommand;
        set => SetAndRaise(InsertCommandProperty, ref _insertCommand, value);
    }
    
    /// <summary>
    /// Defaults to null, meaning no command is attached.
    /// </summary>
    public static readonly DirectProperty<RecipeArrow, ICommand?> InsertCommandProperty = AvaloniaProperty.RegisterDirect<RecipeArrow, ICommand?>(
        nameof(InsertCommand),
        o => o.InsertCommand,
        (o, v) => o.InsertCommand = v);
}
