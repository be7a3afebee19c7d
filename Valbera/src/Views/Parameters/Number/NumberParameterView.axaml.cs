/*
 * Reactive view for NumberParameterViewModel; the constructor builds the visual tree from the
 * paired axaml markup.
 */
using Avalonia.Controls;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Parameters.Number;

public partial class NumberParameterView : ReactiveUserControl<ViewModels.Parameters.Number.NumberParameterViewModel>
{
    public NumberParameterView()
    {
        InitializeComponent();
    }
}
