/*
 * Code-behind for a ReactiveUI Avalonia control typed to ResendViewModel, with its layout defined
 * in XAML.
 */
using Avalonia.Markup.Xaml;
using Valbera.ViewModels.Main.SelectPlanAndRegister;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Main.SelectPlanAndRegister;

public partial class ResendView : ReactiveUserControl<ResendViewModel>
{
    public ResendView()
    {
        // Builds the control tree from the paired XAML markup.
        InitializeComponent();
    }
}
