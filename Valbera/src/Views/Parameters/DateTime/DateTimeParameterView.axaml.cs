/*
 * Code-behind for the date-time parameter view; it only loads its markup and adds no wiring.
 */
using Avalonia.Controls;
using Valbera.ViewModels.Parameters.DateTime;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Parameters.DateTime;

public partial class DateTimeParameterView : ReactiveUserControl<DateTimeParameterViewModel>
{
    public DateTimeParameterView()
    {
        InitializeComponent();
    }
}
