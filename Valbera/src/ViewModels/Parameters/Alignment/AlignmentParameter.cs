/*
 * Links an alignment parameter to its editor view model in both directions. SyncModel copies the
 * parameter's seven values into the view model. OnModelPropertyChanged receives the name of the
 * edited property, writes that one value back, and reports it. Names are compared with nameof, so
 * renaming a view-model property keeps the matching in step.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Layout;
using ReactiveUI.SourceGenerators;
using Valbera.Core;
using Valbera.Core.Plugins.Manifests.Parameters.Alignment;

namespace Valbera.ViewModels.Parameters.Alignment;

public class AlignmentParameterController : AbstractParameterController<AlignmentParameter, AlignmentParameterViewModel>
{
    public AlignmentParameterController(AlignmentParameter parameter) : base(parameter, new AlignmentParameterViewModel(parameter))
    { }

    /// <summary>
    /// Copies the two alignment names, the four margins and the margin-editor flag from the
    /// parameter, overwriting anything edited in the view model.
    /// </summary>
    internal override void SyncModel()
    {
        Model.HorizontalAlignmentValue = Parameter.HorizontalAlignmentValue;
        Model.VerticalAlignmentValue = Parameter.VerticalAlignmentValue;
        Model.MarginTop = Parameter.MarginTop;
        Model.MarginBottom = Parameter.MarginBottom;
        Model.MarginLeft = Parameter.MarginLeft;
        Model.MarginRight = Parameter.MarginRight;
        Model.ShowMarginEditors = Parameter.ShowMarginEditors;
    }

    /// <summary>
    /// Each check stands alone, so a name that matches none of them does nothing. Each branch
    /// stores the value in the parameter before OnValueChanged, so listeners read the new value.
    /// </summary>
    public override void OnModelPropertyChanged(string property)
    {
        if (property == nameof(AlignmentParameterViewModel.HorizontalAlignmentValue))
        {
            Parameter.HorizontalAlignmentValue = Model.HorizontalAlignmentValue;
            OnValueChanged(Parameter.HorizontalAlignmentValue);
        }

        if (property == nameof(AlignmentParameterViewModel.VerticalAlignmentValue))
        {
            Parameter.VerticalAlignmentValue = Model.VerticalAlignmentValue;
            OnValueChanged(Parameter.VerticalAlignmentValue);
        }

        if (property == nameof(AlignmentParameterViewModel.MarginTop))
        {
            Parameter.MarginTop = Model.MarginTop;
            OnValueChanged(Parameter.MarginTop);
        }

        if (property == nameof(AlignmentParameterViewModel.MarginBottom))
        {
            Parameter.MarginBottom = Model.MarginBottom;
            OnValueChanged(Parameter.MarginBottom);
        }

        if (property == nameof(AlignmentParameterViewModel.MarginLeft))
        {
            Parameter.MarginLeft = Model.MarginLeft;
            OnValueChanged(Parameter.MarginLeft);
        }

        if (property == nameof(AlignmentParameterViewModel.MarginRight))
        {
            Parameter.MarginRight = Model.MarginRight;
            OnValueChanged(Parameter.MarginRight);
        }

        if (property == nameof(AlignmentParameterViewModel.ShowMarginEditors))
        {
            Parameter.ShowMarginEditors = Model.ShowMarginEditors;
            OnValueChanged(Parameter.ShowMarginEditors);
        }
    }
}

public partial class AlignmentParameterViewModel : ParameterViewModel
{
    public AlignmentParameterViewModel(AlignmentParameter parameter) : base(parameter)
    { }

    /// <summary>
    /// Margin editors are shown by default until SyncModel copies the parameter's flag.
    /// </summary>
    [Reactive]
    public partial bool ShowMarginEditors { get; set; } = true;

    /// <summary>
    /// Alignments are kept as strings and passed through unchanged in both directions.
    /// </summary>
    [Reactive]
    public partial string HorizontalAlignmentValue { get; set; }

    [Reactive]
    public partial string VerticalAlignmentValue { get; set; }

    /// <summary>
    /// Margins are whole numbers, copied as they are with no range check here.
    /// </summary>
    [Reactive]
    public partial int MarginTop { get; set; }

    [Reactive]
    public partial int MarginBottom { get; set; }

    [Reactive]
    public partial int MarginLeft { get; set; }

    [Reactive]
    public partial int MarginRight { get; set; }
}
