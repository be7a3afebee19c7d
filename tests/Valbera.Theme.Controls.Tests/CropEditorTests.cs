/*
 * Checks that CropEditorViewModel keeps its rectangle inside an 80 by 60 area, both when it is
 * made and when Rect is set; Editor builds each one over a blank 40 by 30 bitmap.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Valbera.Theme.Controls.CropEditor;

namespace Valbera.Theme.Controls.Tests;

public class CropEditorTests
{
    private static CropEditorViewModel Editor(CropRect rect) =>
        new(new WriteableBitmap(new PixelSize(40, 30), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul),
            0.5, rect, 80, 60);

    [AvaloniaFact]
    public void The_crop_rectangle_stays_inside_the_image()
    {
        var editor = Editor(new CropRect(-10, 5, 200, 100));
        Assert.Equal(new CropRect(0, 5, 80, 55), editor.Rect);

        editor.Rect = new CropRect(70, 50, 30, 30);
        Assert.Equal(new CropRect(70, 50, 10, 10), editor.Rect);

        // An empty rectangle past the corner becomes one unit at (79, 59): the size rises to 1 and
        // the position moves back so it fits.
        editor.Rect = new CropRect(90, 70, 0, 0);
        Assert.Equal(new CropRect(79, 59, 1, 1), editor.Rect);
    }
}
