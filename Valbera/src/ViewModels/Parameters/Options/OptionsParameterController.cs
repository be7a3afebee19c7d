/*
 * Binds an options parameter to a list view model. Item building, visibility filtering and
 * selection handling all come from AbstractListParameterController and ListParameterViewModel, so
 * these types only fix the generic arguments.
 */
using Valbera.Core.Plugins.Manifests.Parameters.Options;
using Valbera.ViewModels.Parameters.Shared;

namespace Valbera.ViewModels.Parameters.Options;

public sealed class OptionsParameterController : AbstractListParameterController<OptionsParameter, OptionsParameterViewModel>
{
    public OptionsParameterController(OptionsParameter parameter) : base(parameter, new OptionsParameterViewModel(parameter))
    {
    }
}

public class OptionsParameterViewModel : ListParameterViewModel<ListParameterItemViewModel>
{
    public OptionsParameterViewModel(OptionsParameter parameter) : base(parameter)
    {
    }
}
