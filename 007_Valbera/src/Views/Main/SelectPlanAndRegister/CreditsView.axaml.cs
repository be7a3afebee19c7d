namespace Valbera.Views.Main.SelectPlanAndRegister;

using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using ViewModels.Main.SelectPlanAndRegister;

/// <summary>
/// Code-behind for the credit package picker; the view model type argument must match
/// x:TypeArguments in the XAML.
/// </summary>
public class CreditsView : ReactiveUserControl<Valbera.ViewModels.Main.SelectPlanAndRegister.CreditsViewModel>
{
    public CreditsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
{
    AvaloniaXamlLoader.Load(this);
}
/// <summary>
/// Public overload mirrors the generated loader signature; passing false skips loading the XAML
/// entirely.
/// </summary>
public void InitializeComponent(bool loadXaml = true)
{
if (loadXaml)
{
AvaloniaXamlLoader.Load(this);
}
}
}
