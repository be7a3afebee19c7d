/*
 * Avalonia user control that shows a ValidatePurchaseViewModel through ReactiveUI, with all layout
 * defined in its paired markup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Serilog;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main.SelectPlanAndRegister;

namespace Valbera.Views.Main.SelectPlanAndRegister;

public partial class ValidatePurchaseView : ReactiveUserControl<ValidatePurchaseViewModel> {
	public ValidatePurchaseView() {
		// Loads the paired markup, so named controls exist only after this call.
		InitializeComponent();
	}
}
