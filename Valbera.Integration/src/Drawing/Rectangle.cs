/*
 * Value-type rectangle over a comparable struct T, holding an origin (X, Y) and an extent (Width,
 * Height). Equality compares all four fields, and the hash combines the same four, so rectangles
 * that are equal also hash alike.
 */
namespace Valbera.Integration.Drawing;

public struct Rectangle<T> where T : struct, IComparable<T>, IEquatable<T>
{
    public T X { get; set; }
    public T Y { get; set; }
    public T Width { get; set; }
    public T Height { get; set; }

    public Rectangle(T x, T y, T width, T height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Places the rectangle at the origin: X and Y take default(T), which is zero for numeric
    /// types.
    /// </summary>
    public Rectangle(Size<T> size)
    {
        Width = size.Width;
        Height = size.Height;
        X = default;
        Y = default;
    }

    public override bool Equals(object? obj)
    {
        return obj is Rectangle<T> rectangle &&
               X.Equals(rectangle.X) &&
               Y.Equals(rectangle.Y) &&
               Width.Equals(rectangle.Width) &&
               Height.Equals(rectangle.Height);
    }

    public bool Equals(Rectangle<T> other)
    {
        return X.Equals(other.X) &&
               Y.Equals(other.Y) &&
               Width.Equals(other.Width) &&
               Height.Equals(other.Height);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(X, Y, Width, Height);
    }

    /// <summary>
    /// Formats as width x height @ x:y, so a 640 by 480 rectangle at 10,20 prints as 640x480@10:20.
    /// </summary>
    public override string ToString()
    {
        return Width + "x" + Height + "@" + X + ":" + Y;
    }
}
