namespace Valbera.Core;

/// <summary>
/// A range of values whose bounds may be unknown (null): an exact value has equal bounds.
/// </summary>
public class Range<T> where T : struct
{
	public Range(T? min, T? max)
	{
		Min = min;
		Max = max;
	}

	public T? Min { get; }
	public T? Max { get; }

	public static Range<T> Unknown() => new(null, null);

	public static Range<T> Exact(T value) => new(value, value);

	/// <summary>
	/// The bounds as [min, max], the form the solution cost request carries.
	/// </summary>
	public T?[] ToArray() => [Min, Max];
}
