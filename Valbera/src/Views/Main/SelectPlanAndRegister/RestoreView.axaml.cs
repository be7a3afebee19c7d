/*
 * Avalonia code-behind view whose ViewModel property is typed as RestoreViewModel.
 */
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.SelectPlanAndRegister;

namespace Valbera.Views.Main.SelectPlanAndRegister;

public partial class RestoreView : ReactiveUserControl<RestoreViewModel>
{
	public RestoreView()
	{
		// Builds the controls declared in the paired XAML markup.
		InitializeComponent();
	}
}
