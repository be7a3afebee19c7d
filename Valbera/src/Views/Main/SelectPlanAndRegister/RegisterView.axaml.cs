/*
 * Avalonia user control that displays a RegisterViewModel through ReactiveUI's typed view base.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Valbera.ViewModels.Main.SelectPlanAndRegister;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Main.SelectPlanAndRegister;

public partial class RegisterView : ReactiveUserControl<RegisterViewModel>
{
    public RegisterView()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
