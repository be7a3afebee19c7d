using Avalonia.Media.Imaging;
using ReactiveUI;

namespace Valbera.Theme.Controls.CropEditor;

/// <summary>
/// The image a CropEditor shows and the crop rectangle on it, in original pixels. Source is a
/// preview of the original image, Scale times its size.
/// </summary>
public class CropEditorViewModel : ReactiveObject
{
    private CropRect _rect;

    public CropEditorViewModel(Bitmap source, double scale, CropRect rect, int originalWidth, int originalHeight)
    {
        Source = source;
        Scale = scale;
        OriginalWidth = originalWidth;
        OriginalHeight = originalHeight;
        _rect = Clamp(rect);
    }

    public Bitmap Source { get; }

    public double Scale { get; }

    public int OriginalWidth { get; }

    public int OriginalHeight { get; }

    /// <summary>
    /// Always lies inside the image: a rectangle reaching past an edge is cut at that edge, and it
    /// keeps at least one pixel each way.
    /// </summary>
    public CropRect Rect
    {
        get => _rect;
        set => this.RaiseAndSetIfChanged(ref _rect, Clamp(value));
    }

    private CropRect Clamp(CropRect rect)
    {
        if (OriginalWidth <= 0 || OriginalHeight <= 0)
            return rect;
        var x = Math.Clamp(rect.X, 0, OriginalWidth - 1);
        var y = Math.Clamp(rect.Y, 0, OriginalHeight - 1);
        var width = Math.Clamp(rect.Width, 1, OriginalWidth - x);
        var height = Math.Clamp(rect.Height, 1, OriginalHeight - y);
        return new CropRect(x, y, width, height);
    }
}
