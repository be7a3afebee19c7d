/*
 * Code-behind for the crop parameter view. On each activation it finds the crop editor control and
 * copies every preview size it reports into the view model's preview width and height.
 */
using System;
using System.Reactive.Disposables.Fluent;
using Avalonia.Controls;
using Valbera.Theme.Controls.CropEditor;
using Valbera.Theme.Helpers;
using Valbera.ViewModels.Parameters.Crop;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Parameters.Crop;

public partial class CropParameterView : ReactiveUserControl<CropParameterViewModel>
{
    public CropParameterView()
    {
        InitializeComponent();

        this.Loadable<CropParameterViewModel>();
        this.WhenActivated(disposable =>
        {
            if (base.ViewModel is null) return;

            var cropEditor = this.FindControl<Valbera.Theme.Controls.CropEditor.CropEditor>("CropEditor");
            if (cropEditor is null) return;
            
            // The subscription is disposed when the view deactivates, so each activation has
            // exactly one live subscription.
            cropEditor.PreviewSize.Subscribe(e =>
            {
                ViewModel.PreviewWidth = e.Width;
                ViewModel.PreviewHeight = e.Height;
            }).DisposeWith(disposable);
        });
    }
}
