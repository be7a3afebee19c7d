/*
 * Builds a Map from a sequence, with each item as the T1 key and the selector's result as its T2
 * partner.
 */
using System;
using System.Collections.Generic;

namespace Valbera.Utils
{
	public static class MapExtensions
	{
		public static Map<T1, T2> ToMap<T1, T2>(this IEnumerable<T1> source, Func<T1, T2> selector) where T1 : class where T2 : class
		{
			return ToMap(source, item => item, selector);
		}

		/// <summary>
		/// Items are added in order; a repeated key or value throws from Map.Add.
		/// </summary>
		private static Map<T1, T2> ToMap<TSource, T1, T2>(
			this IEnumerable<TSource> source,
			Func<TSource, T1> reverseSelector,
			Func<TSource, T2> forwardSelector) where T1 : class where T2 : class
		{
			var map = new Map<T1, T2>();
			foreach (var s in source)
			{
				map.Add(reverseSelector(s), forwardSelector(s));
			}
			return map;
		}
	}
}
