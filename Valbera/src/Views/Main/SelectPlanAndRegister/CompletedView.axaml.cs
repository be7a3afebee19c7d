/*
 * Code-behind for an Avalonia user control whose view model type is CompletedViewModel, via
 * ReactiveUI's generic user control base.
 */
using Avalonia;
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.SelectPlanAndRegister;

namespace Valbera.Views.Main.SelectPlanAndRegister;

public partial class CompletedView : ReactiveUserControl<CompletedViewModel>
{
    public CompletedView()
    {
        // Loads the paired XAML markup so the control's visual tree exists once construction
        // finishes.
        this.InitializeComponent();
    }
}
