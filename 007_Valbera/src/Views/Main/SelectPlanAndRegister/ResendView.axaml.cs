using Avalonia.Markup.Xaml;
using Valbera.ViewModels.Main.SelectPlanAndRegister;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Main.SelectPlanAndRegister;

/// <summary>
/// View for requesting the activation code again; its XAML binds to ResendViewModel.
/// </summary>
public class ResendView : ReactiveUserControl<ResendViewModel>
{
    public ResendView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML, leaving the control without its markup.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
