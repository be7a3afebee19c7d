/*
 * Bridges a crop parameter and an interactive crop editor: preview images arrive through
 * SetPreviewSource, are decoded off the UI thread, and are then shown in a fresh
 * CropEditorViewModel built on the UI thread. Each editor's Rect is observed, and every change in
 * X, Y, width or height is copied into the parameter and reported through OnValueChanged. A
 * version counter, incremented by the caller and checked in the UI-thread callback, makes only the
 * newest preview get shown. The editor's previous bitmap is disposed once it has been replaced.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Valbera.Core.Plugins.Manifests.Parameters.Crop;
using Valbera.Integration.Preview;
using Valbera.Integration.Preview.Image;
using Valbera.Theme.Controls.CropEditor;
using Valbera.Theme.Helpers;
using DynamicData.Binding;

namespace Valbera.ViewModels.Parameters.Crop;

public class CropParameterController : AbstractParameterController<CropParameter, CropParameterViewModel>,
    IPreviewParameterController,
    IFullSizePreviewParameterController,
    ILoadable
{
    public Subject<bool> IsLoadedObservable { get; } = new Subject<bool>();
    /// <summary>
    /// Set after the first preview is shown; only that first preview may fall back to the full
    /// image rect when the parameter has no size yet.
    /// </summary>
    private bool _firstPreviewSourceAssigned;
    /// <summary>
    /// Subscription to the current editor's Rect; it is replaced each time a new editor is created,
    /// so only the live editor writes to the parameter.
    /// </summary>
    private IDisposable? _cropRectSubscription;
    private readonly Dispatcher _dispatcher = Dispatcher.UIThread;
    /// <summary>
    /// Incremented for each accepted preview request; the UI-thread step compares its own number
    /// against this to drop stale decodes.
    /// </summary>
    private int _previewSourceVersion;

    public CropParameterController(CropParameter parameter) : base(parameter,
        new CropParameterViewModel(parameter))
    {
    }

    /// <summary>
    /// Copies the editor's rect into the parameter field by field and reports only the fields that
    /// differ, so an unchanged rect raises no OnValueChanged.
    /// </summary>
    public override void OnModelPropertyChanged(string property)
    {
        if (property == nameof(Model.CropEditorViewModel))
        {
            if (Parameter.CropX != Model.CropEditorViewModel!.Rect.X)
            {
                Parameter.CropX = Model.CropEditorViewModel!.Rect.X;
                OnValueChanged(Parameter.CropX, null);
            }

            if (Parameter.CropY != Model.CropEditorViewModel!.Rect.Y)
            {
                Parameter.CropY = Model.CropEditorViewModel!.Rect.Y;
                OnValueChanged(Parameter.CropY, null);
            }
            if (Parameter.CropWidth != Model.CropEditorViewModel!.Rect.Width)
            {
                Parameter.CropWidth = Model.CropEditorViewModel!.Rect.Width;
                OnValueChanged(Parameter.CropWidth, null);
            }
            if (Parameter.CropHeight != Model.CropEditorViewModel!.Rect.Height)
            {
                Parameter.CropHeight = Model.CropEditorViewModel!.Rect.Height;
                OnValueChanged(Parameter.CropHeight, null);
            }
        }
    }

    internal override void SyncModel()
    {
    }

    /// <summary>
    /// Same per-field copy as OnModelPropertyChanged, but fed by the Rect subscription; moving the
    /// rect from (10,10,100,50) to (20,10,100,50) updates and reports only CropX.
    /// </summary>
    private void OnCropRectChanged(CropRect rect)
    {
        if (Parameter.CropX != rect.X)
        {
            Parameter.CropX = rect.X;
            OnValueChanged(Parameter.CropX, null);
        }

        if (Parameter.CropY != rect.Y)
        {
            Parameter.CropY = rect.Y;
            OnValueChanged(Parameter.CropY, null);
        }

        if (Parameter.CropWidth != rect.Width)
        {
            Parameter.CropWidth = rect.Width;
            OnValueChanged(Parameter.CropWidth, null);
        }

        if (Parameter.CropHeight != rect.Height)
        {
            Parameter.CropHeight = rect.Height;
            OnValueChanged(Parameter.CropHeight, null);
        }
    }

    public void SetPreviewSource(object previewSource)
    {
        // Anything other than ImagePreviewData is ignored, as is image data that is null or empty,
        // so such a call leaves the current editor in place.
        if (previewSource is ImagePreviewData imagePreviewData)
        {
            if (imagePreviewData.ImageData is null || imagePreviewData.ImageData.Length == 0)
                return;

            // The task is not awaited; overlapping calls are ordered by version instead. If two
            // calls get versions 1 and 2 and version 1 finishes decoding last, it sees the counter
            // at 2 and discards its bitmap.
            _ = ShowPreviewSourceAsync(imagePreviewData, Interlocked.Increment(ref _previewSourceVersion));
        }
    }

    private async Task ShowPreviewSourceAsync(ImagePreviewData imagePreviewData, int version)
    {
        // Decoding runs on the thread pool so large images do not block the UI; the stream is
        // disposed once the Bitmap has been built.
        var image = await Task.Run(() =>
        {
            using var imageStream = new MemoryStream(imagePreviewData.ImageData);
            return new Bitmap(imageStream);
        });

        // The version check and the editor swap run together in one UI-thread callback, where the
        // view model is touched.
        await _dispatcher.InvokeAsync(() =>
        {
            // A newer request has been issued since this one started, so this bitmap is never
            // shown and is released here.
            if (version != Volatile.Read(ref _previewSourceVersion))
            {
                image.Dispose();
                return;
            }

            CropRect cropRect;
            if (_firstPreviewSourceAssigned == false)
            {
                // On the first preview a zero width or height means no crop has been set, so the
                // rect covers the whole original, e.g. a 4000x3000 original gives (0,0,4000,3000);
                // later previews reuse the parameter's stored rect.
                if (Parameter.CropWidth == 0 || Parameter.CropHeight == 0)
                {
                    cropRect = new CropRect(0, 0, imagePreviewData.OriginalWidth, imagePreviewData.OriginalHeight);
                }
                else
                {
                    cropRect = new CropRect(Parameter.CropX, Parameter.CropY, Parameter.CropWidth, Parameter.CropHeight);
                }

                _firstPreviewSourceAssigned = true;
            }
            else
            {
                cropRect = new CropRect(Parameter.CropX, Parameter.CropY, Parameter.CropWidth, Parameter.CropHeight);
            }

            // Kept so the old bitmap can be released after the new editor has replaced it.
            var previousImage = Model.CropEditorViewModel?.Source;
            Model.CropEditorViewModel = new CropEditorViewModel(image,
                imagePreviewData.Scale,
                cropRect, imagePreviewData.OriginalWidth, imagePreviewData.OriginalHeight);

            // The old editor's subscription is dropped before subscribing to the new one;
            // otherwise both editors would keep writing into the parameter.
            if (_cropRectSubscription != null)
            {
                _cropRectSubscription.Dispose();
            }
            // Passing true makes WhenPropertyChanged emit the current Rect at once, so the initial
            // rect, such as the full-image default, is pushed into the parameter right away.
            _cropRectSubscription = Model.CropEditorViewModel
                .WhenPropertyChanged(e => e.Rect, true)
                .Select(e => e.Value)
                .Subscribe(OnCropRectChanged);

            // The old bitmap is disposed only if it differs from the new one, and through a
            // background-priority post, so this runs after the current callback has finished.
            if (previousImage is not null
                && !ReferenceEquals(previousImage, image))
            {
                _dispatcher.Post(previousImage.Dispose, DispatcherPriority.Background);
            }
        });
    }

    /// <summary>
    /// Returns the preview dimensions stored on the view model as a Size.
    /// </summary>
    public Size GetPreviewSize()
    {
        return new Size(Model.PreviewWidth, Model.PreviewHeight);
    }

    public bool IsLoaded { get; set; }
}
