/*
 * Reactive Avalonia control typed to RegisterEmailViewModel, whose constructor only loads the
 * layout declared in its paired markup.
 */
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.SelectPlanAndRegister;

namespace Valbera.Views.Main.SelectPlanAndRegister;

public partial class RegisterEmailView : ReactiveUserControl<RegisterEmailViewModel>
{
    public RegisterEmailView()
    {
        InitializeComponent();
    }
}
