/*
 * Groups child parameters into one nested parameter. The constructor creates a controller for each
 * child through ParameterControllerFactory and exposes their view models as the struct's children
 * with headers hidden. Reset and ReadValues pass the struct's own nested model to each child
 * instead of the outer one.
 */
using System;
using System.Linq;
using Valbera.Core.Plugins.Manifests.Parameters.Struct;
using Valbera.Integration;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Struct;

public class StructParameterController : AbstractParameterController<StructParameter, StructParameterViewModel>
{
    public IParameterController[] Children { get; init; }

    public StructParameterController(StructParameter parameter) : base(parameter, new StructParameterViewModel(parameter))
    {
        var factory = new ParameterControllerFactory();
        Children = parameter.Children.Select(e => factory.Create(e)).ToArray();
        Model.Children = Children.Select(e => e.Model).ToArray();

        foreach (var child in Children.Select(e => e.Model))
        {
            child.ShowHeader = false;
        }
    }

    public override void Reset(ParameterModel model, string[] fileTypes, int fileCount, Func<string, bool> showIfEvaluator)
    {
        // With no nested model, the children reset against an empty one.
        var structModel = Parameter.GetStructModel(model) ?? new ParameterModel();
        foreach (var child in Children)
        {
            child.Reset(structModel, fileTypes, fileCount, showIfEvaluator);
        }
    }

    public override void ReadValues(ParameterModel model, Func<string, bool> showIfEvaluator)
    {
        var structModel = Parameter.GetStructModel(model);
        // No nested model means no stored values, so the children keep what they have.
        if (structModel != null)
        {
            foreach (var child in Children)
            {
                child.ReadValues(structModel, showIfEvaluator);
            }
        }
    }

    /// <summary>
    /// Empty: the struct holds no value of its own, and its state lives in the child controllers.
    /// </summary>
    internal override void SyncModel()
    {
    }

    public override void OnModelPropertyChanged(string property)
    {
        if (property == nameof(StructParameterViewModel.Children))
        {
            // Reports the child controllers themselves as the value.
            OnValueChanged(Children, null);
        }
    }
}

public class StructParameterViewModel : ParameterViewModel
{
    public StructParameterViewModel(StructParameter parameter) : base(parameter)
    {
    }

    /// <summary>
    /// The view models of the child parameters.
    /// </summary>
    public ParameterViewModel[] Children { get; set; }
}
