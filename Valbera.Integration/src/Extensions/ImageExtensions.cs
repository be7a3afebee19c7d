/*
 * Scales an image to a given pixel size in a new bitmap, with fast or high-quality drawing
 * settings; the caller owns the result.
 */
namespace Valbera.Integration.Extensions
{
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;

    public static class ImageExtensions
    {
        public static Bitmap Resize(this Image source, int width, int height, bool forPreview = false)
        {
            // A non-positive width or height returns the source itself, not a copy, so disposing
            // the result also disposes the input.
            if (width <= 0 || height <= 0)
            {
                return (Bitmap)source; // bail
            }

            var destRect = new Rectangle(0, 0, width, height);

            Bitmap destImage;
            try
            {
                // Indexed formats get the default 32-bit ARGB format instead, because
                // Graphics.FromImage cannot draw onto an indexed bitmap.
                bool isIndexed =
                    source.PixelFormat == PixelFormat.Format1bppIndexed ||
                    source.PixelFormat == PixelFormat.Format4bppIndexed ||
                    source.PixelFormat == PixelFormat.Format8bppIndexed;

                destImage = isIndexed ? new Bitmap(width, height) : new Bitmap(width, height, source.PixelFormat);
            }
            catch (System.ArgumentException)
            {
                // Bitmap creation throws ArgumentException for sizes or formats it cannot create;
                // callers then get null.
                return null;
            }

            destImage.SetResolution(source.HorizontalResolution, source.VerticalResolution);

            using var gr = Graphics.FromImage(destImage);

            if (forPreview)
            {
                gr.InterpolationMode = InterpolationMode.Default;
            }
            else
            {
                gr.CompositingMode = CompositingMode.SourceCopy;
                gr.CompositingQuality = CompositingQuality.HighQuality;
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.SmoothingMode = SmoothingMode.HighQuality;
                gr.PixelOffsetMode = PixelOffsetMode.HighQuality;
            }

            using var wrapMode = new ImageAttributes();
            // TileFlipXY mirrors edge pixels past the border, so scaling does not blend in outside
            // pixels and draw a faint edge.
            wrapMode.SetWrapMode(WrapMode.TileFlipXY);
            gr.DrawImage(source, destRect, 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, wrapMode);

            return destImage;
        }
    }
}
