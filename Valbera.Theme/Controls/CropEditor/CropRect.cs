namespace Valbera.Theme.Controls.CropEditor;

/// <summary>
/// A crop rectangle in the original image's pixels.
/// </summary>
public record CropRect(int X, int Y, int Width, int Height);
