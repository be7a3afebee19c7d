namespace Valbera.Integration.Drawing;

/// <summary>
/// A width and a height of any numeric type.
/// </summary>
public struct Size<T> where T : struct, IComparable<T>, IEquatable<T>
{
    public T Width { get; set; }
    public T Height { get; set; }

    public Size(T width, T height)
    {
        Width = width;
        Height = height;
    }

    public override string ToString()
    {
        return Width + "x" + Height;
    }
}
