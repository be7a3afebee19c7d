/*
 * Avalonia user control for a StructParameterViewModel, which ReactiveUI exposes as a typed
 * ViewModel property.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Parameters.Struct;

namespace Valbera.Views.Parameters.Struct;

public partial class StructParameterView : ReactiveUserControl<StructParameterViewModel>
{
    public StructParameterView()
    {
        // Builds the control's XAML-defined content, so this must run before any child controls
        // are accessed.
        InitializeComponent();
    }
}
