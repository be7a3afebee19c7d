/*
 * Binds a select parameter to a list view model. Like the options types, these only supply generic
 * arguments and leave item and selection logic to the shared list controller.
 */
using Valbera.Core.Plugins.Manifests.Parameters.Select;
using Valbera.ViewModels.Parameters.Shared;

namespace Valbera.ViewModels.Parameters.Select;

public sealed class SelectParameterController : AbstractListParameterController<SelectParameter, SelectParameterViewModel>
{
    public SelectParameterController(SelectParameter parameter) : base(parameter, new SelectParameterViewModel(parameter))
    {
    }
}

public class SelectParameterViewModel : ListParameterViewModel<ListParameterItemViewModel>
{
    public SelectParameterViewModel(SelectParameter parameter) : base(parameter)
    {
    }
}
