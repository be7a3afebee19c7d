namespace Valbera.Integration.Utils;

/// <summary>
/// A range of values whose ends may be unknown (null): Exact(3) is 3..3, new(2, null) is "2 or
/// more" and Unknown() is null..null.
/// </summary>
public class Range<T> where T : struct, IComparable<T>
{
    public Range(T? min, T? max)
    {
        Min = min;
        Max = max;
    }

    public T? Min { get; }

    public T? Max { get; }

    /// <summary>
    /// Both ends known and equal.
    /// </summary>
    public bool IsExact => Min.HasValue && Max.HasValue && Min.Value.CompareTo(Max.Value) == 0;

    public static Range<T> Exact(T value) => new(value, value);

    public static Range<T> Unknown() => new(null, null);

    /// <summary>
    /// The ends as [min, max].
    /// </summary>
    public T?[] ToArray() => new[] { Min, Max };

    public override string ToString() => $"{Min?.ToString() ?? "?"}..{Max?.ToString() ?? "?"}";
}
