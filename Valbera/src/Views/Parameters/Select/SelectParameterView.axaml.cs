/*
 * Hosts the markup for a dropdown select parameter and types its ViewModel property as
 * SelectParameterViewModel through ReactiveUserControl.
 */
using ReactiveUI;
using ReactiveUI.Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Valbera.ViewModels.Parameters.Select;
using Valbera.ViewModels.Parameters;
using Avalonia.Threading;
using System.Reactive.Concurrency;

namespace Valbera.Views.Parameters.Select;

/// <summary>
/// A dropdown select parameter with header.
/// </summary>
public partial class SelectParameterView : ReactiveUserControl<SelectParameterViewModel>
{
    public SelectParameterView()
    {
        // Builds the controls declared in the matching AXAML markup; the constructor does nothing
        // else.
        InitializeComponent();
    }
}
