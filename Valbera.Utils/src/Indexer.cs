/*
 * Wraps a caller-owned dictionary, without copying it, as a null-returning indexer plus an
 * enumeration of its values.
 */
using System.Collections;
using System.Collections.Generic;

namespace Valbera.Utils
{
	public class Indexer<T1, T2> : IEnumerable<T2> where T1 : class where T2 : class
	{
		private readonly Dictionary<T1, T2> _dictionary;

		public Indexer(Dictionary<T1, T2> dictionary)
		{
			_dictionary = dictionary;
		}

		public T2 this[T1 index]
		{
			get
			{
				// A missing key gives null rather than a KeyNotFoundException; a null key still
				// throws from the dictionary.
				if (!_dictionary.ContainsKey(index))
				{
					return default;
				}

				return _dictionary[index];
			}
			// Adds the key or replaces its value.
			set => _dictionary[index] = value;
		}

		public IEnumerator<T2> GetEnumerator()
		{
			return _dictionary.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
