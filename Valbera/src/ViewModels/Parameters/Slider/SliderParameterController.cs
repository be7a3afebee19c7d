/*
 * Binds a slider parameter to a view model that keeps its value on the step grid. The view model
 * reads the range, step, labels and tooltip format from the parameter at construction and snaps
 * each new Value with SliderParameter.Snap. The controller copies values between the parameter and
 * the view model in the same way as the number controller.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using Valbera.Core.Plugins.Manifests.Parameters.Slider;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Slider;

public class SliderParameterController : AbstractParameterController<SliderParameter, SliderParameterViewModel>
{
    public SliderParameterController(SliderParameter parameter) : base(parameter, new SliderParameterViewModel(parameter))
    {
    }

    internal override void SyncModel()
    {
        Model.Value = Parameter.Value;
    }

    public override void OnModelPropertyChanged(string property)
    {
        if (property == nameof(SliderParameterViewModel.Value))
        {
            Parameter.Value = Model.Value;
            OnValueChanged(Parameter.Value, null);
        }
    }
}

public partial class SliderParameterViewModel : ParameterViewModel
{
    // Values within this distance of the snapped value are treated as "already snapped".
    private const double Tolerance = 0.0001;

    public SliderParameterViewModel(SliderParameter parameter) : base(parameter)
    {

        // Step, Min and Max are set before the subscription below, because WhenAnyValue emits the
        // current Value at once and Snap is given these properties.
        Step = parameter.Step;

        Min = parameter.Minimum;
        MinLabel = parameter.MinimumLabel;
        Max = parameter.Maximum;
        MaxLabel = parameter.MaximumLabel;
        ToolTipFormat = parameter.ToolTipFormat;
        
        // Snap the value onto the step grid whenever it changes. Values already within the
        // tolerance of the snapped value are left alone, so setting the snapped value does not
        // trigger another update.
        this.WhenAnyValue(x => x.Value)
            .Select(value => (value, snapped: SliderParameter.Snap(value, Min, Max, Step)))
            .Where(e => Math.Abs(e.snapped - e.value) >= Tolerance)
            .Subscribe(e => { Value = e.snapped; });
    }

    /// <summary>
    /// Any assignment is re-snapped, including one from the controller. A value 0.00005 away from
    /// its snapped value is kept as it is, and one 0.001 away is replaced.
    /// </summary>
    [SuppressMessage("ReSharper", "PartialMethodWithSinglePart")]
    [Reactive]
    public partial double Value { get; set; }
    
    [SuppressMessage("ReSharper", "PartialMethodWithSinglePart")]
    [Reactive]
    public partial double Min { get; set; }
    
    /// <summary>
    /// The labels are plain properties with no change notification, set once in the constructor.
    /// </summary>
    public string? MinLabel { get; set; }
    
    [SuppressMessage("ReSharper", "PartialMethodWithSinglePart")]
    [Reactive]
    public partial double Max { get; set; }
    
    public string? MaxLabel { get; set; }
    
    [SuppressMessage("ReSharper", "PartialMethodWithSinglePart")]
    [Reactive]
    public partial double Step { get; set; }

    [SuppressMessage("ReSharper", "PartialMethodWithSinglePart")]
    [Reactive]
    public partial string ToolTipFormat { get; set; }
}
