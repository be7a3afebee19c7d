using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Parameters.Struct;

namespace Valbera.Views.Parameters.Struct;

/// <summary>
/// Markup bindings aren't compiled, so renamed view-model members fail only at runtime.
/// </summary>
public class StructParameterView : ReactiveUserControl<StructParameterViewModel>
{
    public StructParameterView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// With false, the markup isn't loaded and the control stays empty.
    /// </summary>
    public void InitializeComponent(
        bool loadXaml = true
    )
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
