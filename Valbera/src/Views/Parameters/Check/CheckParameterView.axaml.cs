/*
 * Avalonia code-behind for a view whose typed ViewModel is a CheckParameterViewModel.
 */
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Parameters.Check;

namespace Valbera.Views.Parameters.Check;

public partial class CheckParameterView : ReactiveUserControl<CheckParameterViewModel>
{
    public CheckParameterView()
    {
        // Builds the controls declared in the paired axaml markup.
        this.InitializeComponent();
    }
}
