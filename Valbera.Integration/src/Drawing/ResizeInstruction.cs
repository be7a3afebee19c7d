/*
 * Works out how a source image maps onto a requested target size under a ResizeMode. The
 * constructor first turns the target into pixels, then sets TargetSize, SourceRect and TargetRect
 * for the chosen mode. All arithmetic goes through double and back into T with Convert.ChangeType.
 * Scale reports the resulting factor. ClampPixelsConstraint builds a new instruction capped to a
 * pixel budget by calling the constructor again in pixel units.
 */
namespace Valbera.Integration.Drawing;

public struct ResizeInstruction<T> where T : struct, IComparable<T>, IEquatable<T>
{
    public ResizeMode Mode { get; set; }
    public Rectangle<T> SourceRect { get; private set; }
    public Size<T> SourceSize { get; private set; }
    public Rectangle<T> TargetRect { get; private set; }
    public Size<T> TargetSize { get; private set; }

    public ResizeInstruction(ResizeMode mode, Size<T> sourceSize, Size<T> targetSize, SizeUnit targetUnit)
    {
        Mode = mode;

        // Both rectangles start full-size at the origin, so a mode value not handled below still
        // leaves them defined.
        SourceSize = sourceSize;
        SourceRect = new Rectangle<T>(SourceSize);

        TargetSize = targetSize;
        TargetRect = new Rectangle<T>(TargetSize);

        // Percent scales the source: a target of 50 x 50 % on a 1000 x 800 source gives 500 x 400
        // pixels.
        if (targetUnit == SizeUnit.Percent)
            TargetSize = new Size<T>((T)Convert.ChangeType(Convert.ToDouble(SourceSize.Width) * Convert.ToDouble(TargetSize.Width) / 100, typeof(T)),
                                     (T)Convert.ChangeType(Convert.ToDouble(SourceSize.Height) * Convert.ToDouble(TargetSize.Height) / 100, typeof(T)));
        else if (targetUnit != SizeUnit.Pixels)
            TargetSize = new Size<T>((T)Convert.ChangeType(SizeUnitHelper.ConvertValue(targetUnit, SizeUnit.Pixels, Convert.ToDouble(TargetSize.Width)), typeof(T)),
                                     (T)Convert.ChangeType(SizeUnitHelper.ConvertValue(targetUnit, SizeUnit.Pixels, Convert.ToDouble(TargetSize.Height)), typeof(T)));

        // Picks the tighter axis. If the target is relatively wider than the source, height limits
        // the scale, otherwise width does. For example, a 1000 x 500 source (ratio 2) into a 400 x
        // 400 target (ratio 1) takes the width scale 400/1000 = 0.4, giving 400 x 200 after
        // flooring.
        if (Mode == ResizeMode.Fit)
        {
            var sourceRatio = Convert.ToDouble(SourceSize.Width) / Convert.ToDouble(SourceSize.Height);
            var scale = Convert.ToDouble(TargetSize.Width) / Convert.ToDouble(TargetSize.Height) > sourceRatio
                                ? Convert.ToDouble(TargetSize.Height) / Convert.ToDouble(SourceSize.Height)
                                : Convert.ToDouble(TargetSize.Width) / Convert.ToDouble(SourceSize.Width);
            TargetSize = new Size<T>((T)Convert.ChangeType(Math.Floor(Convert.ToDouble(SourceSize.Width) * scale), typeof(T)),
                                     (T)Convert.ChangeType(Math.Floor(Convert.ToDouble(SourceSize.Height) * scale), typeof(T)));

            SourceRect = new Rectangle<T>(SourceSize);
            TargetRect = new Rectangle<T>(TargetSize);
        }
        else if (Mode == ResizeMode.FitToHeight)
        {
            // Keeps the requested height and derives the width from the source aspect, so a 1000 x
            // 500 source at height 250 gets width 500. The width is not floored, so an integer T
            // takes Convert's rounding.
            TargetSize = new Size<T>((T)Convert.ChangeType(Convert.ToDouble(SourceSize.Width) * Convert.ToDouble(TargetSize.Height) / Convert.ToDouble(SourceSize.Height), typeof(T)),
                                     TargetSize.Height);

            SourceRect = new Rectangle<T>(SourceSize);
            TargetRect = new Rectangle<T>(TargetSize);
        }
        else if (Mode == ResizeMode.FitToWidth)
        {
            // Mirror of FitToHeight: keeps the requested width and derives the height from the
            // source aspect.
            TargetSize = new Size<T>(TargetSize.Width,
                                     (T)Convert.ChangeType(Convert.ToDouble(SourceSize.Height) * Convert.ToDouble(TargetSize.Width) / Convert.ToDouble(SourceSize.Width), typeof(T)));

            SourceRect = new Rectangle<T>(SourceSize);
            TargetRect = new Rectangle<T>(TargetSize);
        }
        else if (Mode == ResizeMode.Center)
        {
            SourceRect = new Rectangle<T>(SourceSize);

            var sourceRatio = Convert.ToDouble(SourceSize.Width) / Convert.ToDouble(SourceSize.Height);
            var scale = Convert.ToDouble(TargetSize.Width) / Convert.ToDouble(TargetSize.Height) > sourceRatio
                                ? Convert.ToDouble(TargetSize.Height) / Convert.ToDouble(SourceSize.Height)
                                : Convert.ToDouble(TargetSize.Width) / Convert.ToDouble(SourceSize.Width);
            var fitSize = new Size<T>((T)Convert.ChangeType(Math.Floor(Convert.ToDouble(SourceSize.Width) * scale), typeof(T)),
                                      (T)Convert.ChangeType(Math.Floor(Convert.ToDouble(SourceSize.Height) * scale), typeof(T)));

            // TargetSize stays the full canvas while TargetRect holds the fitted size, offset by
            // half the leftover space. For example, a 1000 x 500 source in a 400 x 400 canvas fits
            // to 400 x 200 at (0, 100).
            TargetRect = new Rectangle<T>((T)Convert.ChangeType(Convert.ToDouble(TargetSize.Width) / 2 - Convert.ToDouble(fitSize.Width) / 2, typeof(T)),
                                          (T)Convert.ChangeType(Convert.ToDouble(TargetSize.Height) / 2 - Convert.ToDouble(fitSize.Height) / 2, typeof(T)),
                                          fitSize.Width,
                                          fitSize.Height);
        }
        else if (Mode == ResizeMode.Stretch)
        {
            // Maps the whole source onto the whole target, ignoring aspect ratio.
            SourceRect = new Rectangle<T>(SourceSize);
            TargetRect = new Rectangle<T>(TargetSize);
        }
    }

    /// <summary>
    /// Calculates the effective scale factor between source and target sizes.
    /// If either source width or height is zero, returns 1.0 to avoid divide-by-zero.
    /// </summary>
    public double Scale()
    {
        var sourceWidth = Convert.ToDouble(SourceSize.Width);
        var sourceHeight = Convert.ToDouble(SourceSize.Height);

        // Guard against divide-by-zero or invalid source size
        if (sourceWidth.Equals(0) || sourceHeight.Equals(0))
            return 1.0;

        // For a 1000 x 500 source stretched to 400 x 400, the two scales are 0.4 and 0.8, and 0.4
        // is returned.
        var widthScale = Convert.ToDouble(TargetSize.Width) / sourceWidth;
        var heightScale = Convert.ToDouble(TargetSize.Height) / sourceHeight;

        // Use the smaller scale to preserve aspect ratio
        return Math.Min(widthScale, heightScale);
    }

    /// <summary>
    /// Shrinks the target so its pixel area fits pixelsConstraint. The square root of budget over
    /// area scales both sides equally, which keeps the aspect. If the target already fits (ratio of
    /// 1 or more), the instruction is returned unchanged. For example, 1000 x 1000 with a budget of
    /// 250000 gives a ratio of 0.5, which yields 500 x 500.
    /// </summary>
    public ResizeInstruction<T> ClampPixelsConstraint(int pixelsConstraint)
    {
        var ratio = Math.Sqrt(pixelsConstraint / (Convert.ToDouble(TargetSize.Width) * Convert.ToDouble(TargetSize.Height)));
        if (ratio < 1)
        {
            var outTargetWidth = (int)Math.Round(Convert.ToDouble(TargetSize.Width) * ratio);
            var outTargetHeight = (int)Math.Round(Convert.ToDouble(TargetSize.Height) * ratio);
            // Rounding can overshoot the budget, so the longer side is trimmed one pixel at a time
            // until width times height fits.
            while (outTargetWidth * outTargetHeight > pixelsConstraint)
            {
                if (outTargetWidth > outTargetHeight)
                    outTargetWidth--;
                else
                    outTargetHeight--;
            }
            // The result is rebuilt in pixels with the same mode, so that mode's sizing runs again
            // on the clamped target.
            return new ResizeInstruction<T>(Mode, SourceSize, new Size<T>((T)Convert.ChangeType(outTargetWidth, typeof(T)),
                                                                          (T)Convert.ChangeType(outTargetHeight, typeof(T))), SizeUnit.Pixels);
        }

        return this;
    }
}
