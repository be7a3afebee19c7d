/*
 * Avalonia control whose ViewModel property is typed as NotImplementedParameterViewModel; the
 * constructor just calls InitializeComponent to load its markup.
 */
using ReactiveUI.Avalonia;

namespace Valbera.Views.Parameters.NotImplemented;

public partial class NotImplementedParameterView : ReactiveUserControl<ViewModels.Parameters.NotImplemented.NotImplementedParameterViewModel>
{
    public NotImplementedParameterView()
    {
        InitializeComponent();
    }
}
