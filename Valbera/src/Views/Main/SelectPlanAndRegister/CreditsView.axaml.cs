/*
 * Loads the control's XAML markup on construction, with its ViewModel typed as CreditsViewModel.
 */
namespace Valbera.Views.Main.SelectPlanAndRegister;

using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using ViewModels.Main.SelectPlanAndRegister;

public partial class CreditsView : ReactiveUserControl<Valbera.ViewModels.Main.SelectPlanAndRegister.CreditsViewModel>
{
    public CreditsView()
    {
        // Controls declared in the XAML exist only after this load.
        InitializeComponent();
    }

    private void InitializeComponent()
{
    AvaloniaXamlLoader.Load(this);
}
}
