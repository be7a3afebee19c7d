namespace Valbera.Utils
{
	public static class ObjectExtensions
	{
		/// <summary>
		/// Returns value only when it already is a T, with no conversion: a boxed long 5 read as
		/// int gives defaultValue.
		/// </summary>
		public static T GetValueOrDefault<T>(this object value, T defaultValue = default(T))
		{
			if (value == null)
			{
				return defaultValue;
			}

			if (value is T typedValue)
			{
				return typedValue;
			}

			return defaultValue;
		}
	}
}
