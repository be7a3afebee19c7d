/*
 * An ObservableCollection whose bulk changes raise one Reset notification instead of one per item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Valbera.Utils
{
	[Obsolete]
	public class ObservableRangeCollection<T> : ObservableCollection<T>
	{
		/// <summary>
		/// Going through Items changes the inner list without per-item events; the single Reset
		/// after the loop tells listeners to reread the whole collection.
		/// </summary>
		public void AddRange(IEnumerable<T> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}

			foreach (var item in collection)
			{
				Items.Add(item);
			}
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
		public void RemoveRange(IEnumerable<T> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}

			foreach (var item in collection)
			{
				Items.Remove(item);
			}
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Removes the first item that Equals itemToReplace, then inserts it at newPosition, an
		/// index in the list after removal. An out-of-range index throws after the removal has
		/// already happened. The removal raises its own Remove notification before the final Reset.
		/// </summary>
		public void ReplaceSingleItem(T itemToReplace, int newPosition)
		{
			foreach (var item in this)
			{
				if (item.Equals(itemToReplace))
				{
					Remove(item);
					// Leaving the loop right after Remove avoids going on enumerating a changed
					// collection.
					break;
				}
			}

			Items.Insert(newPosition, itemToReplace);
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	}
}
