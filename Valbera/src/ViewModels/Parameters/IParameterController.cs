/*
 * Links one parameter to its view model; Reset and ReadValues take state from a ParameterModel and
 * a caller-supplied string predicate, and ValueChanged is the event listeners use.
 */
using System;
using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Integration;

namespace Valbera.ViewModels.Parameters;

public interface IParameterController {
    ParameterViewModel Model { get; }
    IParameter Parameter { get; }
    event ValueChangedEventHandler? ValueChanged;
    void Reset(ParameterModel model, string[] fileTypes, int fileCount, Func<string, bool> showIfEvaluator);
    void ReadValues(ParameterModel model, Func<string, bool> showIfEvaluator);
}
