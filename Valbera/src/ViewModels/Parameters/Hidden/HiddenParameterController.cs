/*
 * Pairs a hidden parameter with its view model but syncs nothing: both overrides are empty, so no
 * values flow between them and OnValueChanged is never raised here.
 */
using Valbera.Core.Plugins.Manifests.Parameters.Hidden;

namespace Valbera.ViewModels.Parameters.Hidden;

public class HiddenParameterController : AbstractParameterController<HiddenParameter, HiddenParameterViewModel>
{
    public HiddenParameterController(HiddenParameter parameter) : base(parameter, new HiddenParameterViewModel(parameter))
    {
    }

    public override void OnModelPropertyChanged(string property)
    {
    }

    internal override void SyncModel()
    {
    }
}
