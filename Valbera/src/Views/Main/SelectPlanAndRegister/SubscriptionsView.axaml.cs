/*
 * Code-behind for a reactive Avalonia control typed to SubscriptionsViewModel; its only work is
 * loading its markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Valbera.Views.Shared;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Main;
using Valbera.ViewModels.Main.SelectPlanAndRegister;

namespace Valbera.Views.Main.SelectPlanAndRegister;

public partial class SubscriptionsView : ReactiveUserControl<SubscriptionsViewModel>
{
    public SubscriptionsView()
    {
        // Builds the XAML layout, so named child controls stay unset until this call has run.
        InitializeComponent();
    }
}
