/*
 * Code-behind for the input-files view: it loads its XAML layout and joins ReactiveUI activation
 * for an InputFilesViewModel.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Data.Converters;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Valbera.Converters;
using Valbera.Theme.Helpers;
using Valbera.ViewModels.Main.InputFiles;
using Valbera.Views.Shared;

namespace Valbera.Views.Main;

public partial class InputFilesView : ReactiveUserControl<InputFilesViewModel>
{
    public InputFilesView()
    {
        // Builds the controls from the XAML markup; it must run before any code reads named
        // controls.
        this.InitializeComponent();

        // The activation block adds nothing to the disposables, so deactivation has nothing to
        // tear down.
        this.WhenActivated(disposables => { });
    }
}
