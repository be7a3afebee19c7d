/*
 * Pairs a parameter of the not-implemented kind with its view model and syncs nothing: both
 * overrides are empty, so no value is copied either way and no change is reported.
 */
using Valbera.Core.Plugins.Manifests.Parameters.NotImplemented;

namespace Valbera.ViewModels.Parameters.NotImplemented;

public class NotImplementedParameterController : AbstractParameterController<NotImplementedParameter, NotImplementedParameterViewModel>
{
    public NotImplementedParameterController(NotImplementedParameter parameter) : base(parameter, new NotImplementedParameterViewModel(parameter))
    {
    }

    public override void OnModelPropertyChanged(string property)
    {
    }

    internal override void SyncModel()
    {
    }
}
