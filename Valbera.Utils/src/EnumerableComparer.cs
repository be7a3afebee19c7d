/*
 * Orders sequences lexicographically with an element comparer, which is Comparer<T>.Default unless
 * one is given.
 */
using System.Collections.Generic;

namespace Valbera.Utils
{
	public class EnumerableComparer<T> : IComparer<IEnumerable<T>>
	{
		private IComparer<T> comp;

		public EnumerableComparer()
		{
			comp = Comparer<T>.Default;
		}

		public EnumerableComparer(IComparer<T> comparer)
		{
			comp = comparer;
		}

		/// <summary>
		/// Steps both sequences together and returns the first non-zero element comparison. If one
		/// sequence ends first it sorts first, so [1, 2] comes before [1, 2, 3], and [1, 3] comes
		/// after both.
		/// </summary>
		public int Compare(IEnumerable<T> x, IEnumerable<T> y)
		{
			using (var xe = x.GetEnumerator())
			using (var ye = y.GetEnumerator())
			{
				while (true)
				{
					var xHasMore = xe.MoveNext();
					var yHasMore = ye.MoveNext();
					if (!(xHasMore || yHasMore))
					{
						return 0;
					}
					else if (!xHasMore)
					{
						return -1;
					}
					else if (!yHasMore)
					{
						return 1;
					}

					var comparisonResult = comp.Compare(xe.Current, ye.Current);
					if (comparisonResult != 0)
					{
						return comparisonResult;
					}
				}
			}
		}
	}
}
