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
		/// Compares element by element; on a tie the shorter sequence sorts first, so [1,2] comes
		/// before [1,2,0].
		/// </summary>
		public int Compare(IEnumerable<T> x, IEnumerable<T> y)
		{
			using (var xe = x.GetEnumerator())
			using (var ye = y.GetEnumerator())
			{
				while (true)
				{
					var xemptyOrNot = xe.MoveNext();
					var yemptyOrNot = ye.MoveNext();
					if (!(xemptyOrNot || yemptyOrNot))
					{
						return 0;
					}
					else if (!xemptyOrNot)
					{
						return -1;
					}
					else if (!yemptyOrNot)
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
