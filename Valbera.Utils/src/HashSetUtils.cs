/*
 * Bulk add and remove for HashSet that report whether every item took effect.
 */
using System.Collections.Generic;

namespace Valbera.Utils
{
	public static class HashSetUtils
	{
		/// <summary>
		/// Keeps adding after a duplicate. Returns false if any item was already present, including
		/// repeats within items, and true for an empty sequence.
		/// </summary>
		public static bool AddRange<T>(this HashSet<T> @this, IEnumerable<T> items)
		{
			var allAdded = true;
			foreach (var item in items)
			{
				allAdded &= @this.Add(item);
			}
			return allAdded;
		}

		/// <summary>
		/// Returns false if any item was absent, while still removing the rest.
		/// </summary>
		public static bool RemoveRange<T>(this HashSet<T> @this, IEnumerable<T> items)
		{
			var allRemoved = true;
			foreach (var item in items)
			{
				allRemoved &= @this.Remove(item);
			}
			return allRemoved;
		}
	}
}
