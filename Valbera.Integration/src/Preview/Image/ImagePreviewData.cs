/*
 * Image bytes for a preview, with shown and original sizes, a file extension and a scale that
 * defaults to 1.0.
 */
namespace Valbera.Integration.Preview.Image;

public class ImagePreviewData
{
    public byte[] ImageData { get; set; }
    public int Width { get; set; }
    public int OriginalWidth { get; set; }
    public int Height { get; set; }
    public int OriginalHeight { get; set; }
    public string Extension { get; set; }
    public double Scale { get; set; } = 1.0;
}
