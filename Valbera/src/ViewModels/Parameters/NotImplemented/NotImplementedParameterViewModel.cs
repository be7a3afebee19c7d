/*
 * Passes the parameter to ParameterViewModel and adds no state or behaviour of its own.
 */
using Valbera.Core.Plugins.Manifests.Parameters.NotImplemented;

namespace Valbera.ViewModels.Parameters.NotImplemented;

public class NotImplementedParameterViewModel : ParameterViewModel
{
    public NotImplementedParameterViewModel(NotImplementedParameter parameter) : base(parameter)
    {

    }
}
