/*
 * Sorts by a string while comparing embedded numbers by value, so "file9" comes before "file10".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Valbera.Utils
{
	public static class NaturalSorting
	{
		public static List<T> Sort<T>(List<T> unsorted, System.Func<T, string> stringSelector)
		{
			// Spaces are removed and the text is split at digit runs, keeping the runs: "file10"
			// gives "file" and 10, "file9" gives "file" and 9, and 9 < 10 decides the order. Empty
			// pieces from the split are dropped.
			return unsorted.OrderBy<T, IEnumerable<object>>(
				x => Regex.Split(stringSelector(x).Replace(" ", ""), "([0-9]+)")
				.Where(e => !string.IsNullOrEmpty(e))
				.Select(e => ParseToken<T>(e)),
				new EnumerableComparer<object>(new NaturalComparer()))
				.ToList();
		}

		internal static object ParseToken<T>(string str)
		{
			// Digit runs beyond the int range stay strings.
			if (int.TryParse(str, out var x))
			{
				return x;
			}

			return str;
		}

		private class NaturalComparer : IComparer<object>
		{
			public int Compare(object x, object y)
			{
				// A number against text compares their string forms, so 1 and "a" are compared as
				// "1" and "a".
				if (x.GetType() == y.GetType())
				{
					return Comparer<object>.Default.Compare(x, y);
				}

				return Comparer<object>.Default.Compare(x.ToString(), y.ToString());
			}
		}
	}
}
