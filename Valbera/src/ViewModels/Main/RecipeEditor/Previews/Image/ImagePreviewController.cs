using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Valbera.Core;
using Valbera.Integration.Preview;
using Valbera.Integration.Preview.Image;
using Valbera.ViewModels.Main.RecipeEditor.Steps;

namespace Valbera.ViewModels.Main.RecipeEditor.Previews.Image;

public class ImagePreviewController : AbstractPreviewController<SkillWithImagePreview, ImagePreviewViewModel>
{
    public ImagePreviewController(SkillWithImagePreview skill, RecipeEditorViewModel editorModel,
        RecipeStepViewModel stepModel, RecipeExecutorFactory recipeExecutorFactory, bool isLazy = false) : base(skill,
        editorModel, stepModel, recipeExecutorFactory, isLazy)
    {
    }

    protected override ImagePreviewViewModel CreateModel() => new ImagePreviewViewModel();

    protected override Task<object?> PrepareModelSourceAsync(object? source, CancellationToken ct)
    {
        // Raw skill output can be an ImagePreviewData carrying encoded bytes. Decoding (and the
        // downscale) is the expensive part, so do it off the UI thread; the Bitmap itself is
        // created where it first comes out, on that worker thread.
        if (source is ImagePreviewData { ImageData: { Length: > 0 } data })
        {
            // Read here on the calling thread, so the worker only uses its own copy of the size.
            Size? previewSize = Skill.PreviewSize;
            // The token only stops the decode from starting; a decode already running still
            // completes.
            return Task.Run<object?>(() => Decode(data, previewSize), ct);
        }

        return Task.FromResult(source);
    }

    /// <summary>
    /// Prepared sources that are never shown are disposed here, which frees decoded bitmaps.
    /// </summary>
    protected override void DiscardModelSource(object? model)
    {
        (model as IDisposable)?.Dispose();
    }

    protected override void SetModelFromSkill(object? previewSource)
    {
        // Raw data that arrives unprepared is decoded here at full size, on the current thread.
        Bitmap? bitmap = previewSource switch
        {
            Bitmap decoded => decoded,
            ImagePreviewData { ImageData: { Length: > 0 } data } => Decode(data, null),
            _ => null
        };

        if (bitmap is null)
            return; // nothing new to show — keep whatever is displayed

        IImage? old = Model.Source;
        Model.Source = bitmap;

        // The old image is disposed only when it is a different object, so the bitmap just shown
        // is never disposed.
        if (!ReferenceEquals(old, bitmap))
            (old as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Decodes encoded image bytes into a bitmap suitable for preview, downscaling heavyweight
    /// images. When <paramref name="previewSize"/> is given (the size of the rectangle the
    /// skill's result is shown in) it is used as the downscale ceiling; otherwise the image is
    /// kept at its own size. Images that already fit are returned as decoded. Safe to run off
    /// the UI thread.
    /// </summary>
    public static Bitmap Decode(byte[] data, Size? previewSize)
    {
        using MemoryStream stream = new MemoryStream(data);

        Bitmap original = new Bitmap(stream);

        double factor = DownscaleFactor(original.Size.Width, original.Size.Height, previewSize);
        if (factor >= 1d)
            return original;

        // Ceiling and Max(1) keep each side at least one pixel, even for extreme aspect ratios.
        Avalonia.PixelSize target = new Avalonia.PixelSize(
            Math.Max(1, (int)Math.Ceiling(original.PixelSize.Width * factor)),
            Math.Max(1, (int)Math.Ceiling(original.PixelSize.Height * factor)));

        Bitmap scaled = original.CreateScaledBitmap(target, BitmapInterpolationMode.HighQuality);
        // The unscaled original is no longer needed once the copy exists; when no scaling happens,
        // the caller owns the original instead.
        original.Dispose();
        return scaled;
    }

    /// <summary>The factor an image of the given width/height would be downscaled by to fit in <paramref name="previewSize"/>; 1 when it already fits or no usable size is available.</summary>
    public static double DownscaleFactor(double width, double height, Size? previewSize)
    {
        // A missing, zero or negative size means no downscaling, and it also avoids dividing by
        // zero.
        if (previewSize is not { Width: > 0, Height: > 0 } || width <= 0 || height <= 0)
            return 1d;

        // Largest factor that still fits the image inside the preview rectangle
        double fit = Math.Min(previewSize.Width / width, previewSize.Height / height);
        
        // Allow up to 2x the preview size
        return Math.Min(1d, 2 * fit);
    }
}
