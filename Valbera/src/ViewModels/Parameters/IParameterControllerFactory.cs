/*
 * Creates a parameter controller for a given parameter.
 */
using Valbera.Core.Plugins.Manifests.Parameters;

namespace Valbera.ViewModels.Parameters;

public interface IParameterControllerFactory
{
    IParameterController Create(IParameter parameter);
}
