/*
 * Holds the state for a crop parameter editor: the crop editor view model, the preview size, and
 * the load status that ILoadable requires.
 */
using System.Reactive.Subjects;
using Avalonia.Layout;
using ReactiveUI.SourceGenerators;
using Valbera.Core;
using Valbera.Core.Plugins.Manifests.Parameters.Check;
using Valbera.Core.Plugins.Manifests.Parameters.Color;
using Valbera.Core.Plugins.Manifests.Parameters.Crop;
using Valbera.Theme.Controls.CropEditor;
using Valbera.Theme.Helpers;

namespace Valbera.ViewModels.Parameters.Crop;

public partial class CropParameterViewModel : ParameterViewModel, ILoadable
{
    /// <summary>
    /// As a plain Subject it keeps no last value, so subscribers see only values pushed after they
    /// subscribe.
    /// </summary>
    public Subject<bool> IsLoadedObservable { get; } = new Subject<bool>();

    public CropParameterViewModel(CropParameter parameter) : base(parameter)
    {
        // Marks this parameter's editor to take the full size, unlike the other parameter kinds.
        IsFullSized = true;
    }

    [Reactive]
    public partial CropEditorViewModel CropEditorViewModel { get; set; }

    [Reactive]
    public partial double PreviewWidth { get; set; }

    [Reactive]
    public partial double PreviewHeight { get; set; }

    /// <summary>
    /// A plain property with no change notification, unlike the Reactive properties above.
    /// </summary>
    public bool IsLoaded { get; set; }
}
