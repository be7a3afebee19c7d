/*
 * Keeps a resize parameter and its view model in step. SyncModel copies all seven fields from the
 * parameter into the view model. OnModelPropertyChanged copies back only the one property that
 * changed and reports it through OnValueChanged.
 */
using Valbera.Core.Plugins.Manifests.Parameters.ImageResize;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Resize;

public class ResizeParameterController : AbstractParameterController<ResizeParameter, ResizeParameterViewModel>
{
    public ResizeParameterController(ResizeParameter parameter) : base(parameter, new ResizeParameterViewModel(parameter))
    {
        
    }
    
    internal override void SyncModel()
    {
        Model.TargetWidth = Parameter.TargetWidth;
        Model.TargetHeight = Parameter.TargetHeight;
        Model.ResizeMode = Parameter.ResizeMode;
        Model.SizeUnit = Parameter.SizeUnit;
        // The source pixel sizes flow one way, since no branch of OnModelPropertyChanged writes
        // them back to the parameter.
        Model.SourcePixelWidth = Parameter.SourcePixelWidth;
        Model.SourcePixelHeight = Parameter.SourcePixelHeight;
        Model.KeepConstraint = Parameter.KeepConstraint;
    }

    /// <summary>
    /// Receives the name of a changed view-model property. The matching branch copies that single
    /// field to the parameter and passes its new value to OnValueChanged with no model, so each
    /// edit is reported as its own change.
    /// </summary>
    public override void OnModelPropertyChanged(string property)
    {
        if (property == nameof(ResizeParameterViewModel.TargetWidth))
        {
            Parameter.TargetWidth = Model.TargetWidth;
            OnValueChanged(Parameter.TargetWidth, null);
        }
        if (property == nameof(ResizeParameterViewModel.TargetHeight))
        {
            Parameter.TargetHeight = Model.TargetHeight;
            OnValueChanged(Parameter.TargetHeight, null);
        }
        if (property == nameof(ResizeParameterViewModel.ResizeMode))
        {
            Parameter.ResizeMode = Model.ResizeMode;
            OnValueChanged(Parameter.ResizeMode, null);
        }
        if (property == nameof(ResizeParameterViewModel.SizeUnit))
        {
            Parameter.SizeUnit = Model.SizeUnit;
            OnValueChanged(Parameter.SizeUnit, null);
        }
        if (property == nameof(ResizeParameterViewModel.KeepConstraint))
        {
            Parameter.KeepConstraint = Model.KeepConstraint;
            OnValueChanged(Parameter.KeepConstraint, null);
        }
    }
}

public partial class ResizeParameterViewModel : ParameterViewModel
{
    public ResizeParameterViewModel(ResizeParameter parameter) : base(parameter)
    {
    }

    /// <summary>
    /// The source generator gives these properties change notification, and those notifications
    /// carry the names that OnModelPropertyChanged compares against.
    /// </summary>
    [Reactive]
    public partial double TargetWidth { get; set; }
    
    [Reactive]
    public partial double TargetHeight { get; set; }
    
    [Reactive]
    public partial string ResizeMode { get; set; }
    
    [Reactive]
    public partial string SizeUnit { get; set; }
    
    [Reactive]
    public partial int SourcePixelWidth { get; set; }
    
    [Reactive]
    public partial int SourcePixelHeight { get; set; }
    
    [Reactive]
    public partial bool KeepConstraint { get; set; }
}
