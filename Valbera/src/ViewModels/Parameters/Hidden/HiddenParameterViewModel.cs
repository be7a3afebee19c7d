/*
 * Adds nothing to ParameterViewModel except setting the inherited IsVisible to true on
 * construction.
 */
using Valbera.Core.Plugins.Manifests.Parameters.Hidden;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Hidden
{
    public partial class HiddenParameterViewModel : ParameterViewModel
    {
        public HiddenParameterViewModel(HiddenParameter parameter) : base(parameter)
        {
            IsVisible = true;
        }
    }
}
