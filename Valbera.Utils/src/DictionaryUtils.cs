/*
 * Extension helpers that compare dictionaries by content and that add or overwrite entries without
 * throwing on existing keys.
 */
using System.Collections.Generic;

namespace Valbera.Utils
{
	public static class DictionaryUtils
	{
		/// <summary>
		/// Two nulls are equal and one null is not. Otherwise the dictionaries must have the same
		/// count, the same keys and object.Equals values, using each dictionary's own key lookup.
		/// </summary>
		public static bool Equals<TKey, TValue>(IDictionary<TKey, TValue> x, IDictionary<TKey, TValue> y)
		{
			if (y == null)
			{
				return x == null;
			}
			if (x == null)
			{
				return false;
			}
			if (ReferenceEquals(x, y))
			{
				return true;
			}
			if (x.Count != y.Count)
			{
				return false;
			}
			// With equal counts, finding every key of x in y means the key sets match, so the
			// value pass can index y without a missing key.
			foreach (var key in x.Keys)
			{
				if (!y.ContainsKey(key))
				{
					return false;
				}
			}
			foreach (var key in x.Keys)
			{
				// A null value compares equal only to another null value.
				if (!object.Equals(x[key], y[key]))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Leaves an existing entry unchanged and returns the argument value either way, not the
		/// stored one.
		/// </summary>
		public static TValue AddIfNotExists<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue value)
		{
			if (!dict.ContainsKey(key))
			{
				dict.Add(key, value);
			}
			return value;
		}

		public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue value)
		{
			if (!dict.ContainsKey(key))
			{
				dict.Add(key, value);
			}
			else
			{
				dict[key] = value;
			}
		}

		/// <summary>
		/// A null overrides leaves dict unchanged; each override entry replaces or adds its key.
		/// </summary>
		public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dict,
			IDictionary<TKey, TValue> overrides)
		{
			if (overrides == null)
			{
				return;
			}
			foreach (var v in overrides)
			{
				dict.AddOrUpdate(v.Key, v.Value);
			}
		}
	}
}
