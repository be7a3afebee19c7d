/*
 * Code-behind for the file parameter view, which just loads its markup with no extra logic.
 */
using Avalonia.Controls;
using Valbera.ViewModels.Parameters.File;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Parameters.File;

public partial class FileParameterView : ReactiveUserControl<FileParameterViewModel>
{
    public FileParameterView()
    {
        InitializeComponent();
    }
}
