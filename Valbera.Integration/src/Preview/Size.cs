namespace Valbera.Integration.Preview;

/// <summary>
/// The size, in device-independent pixels, a preview is rendered at.
/// </summary>
public class Size
{
    public Size(double width, double height)
    {
        Width = width;
        Height = height;
    }

    public double Width { get; }

    public double Height { get; }

    public override string ToString() => Width + "x" + Height;
}
