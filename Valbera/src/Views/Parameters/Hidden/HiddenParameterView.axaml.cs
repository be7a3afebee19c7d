/*
 * Code-behind for a reactive control typed to HiddenParameterViewModel; its constructor loads the
 * paired markup.
 */
using ReactiveUI.Avalonia;

namespace Valbera.Views.Parameters.Hidden;

public partial class HiddenParameterView : ReactiveUserControl<ViewModels.Parameters.Hidden.HiddenParameterViewModel>
{
    public HiddenParameterView()
    {
        InitializeComponent();
    }
}
