namespace Valbera.Core;

/// <summary>
/// Small list and sequence helpers the runner and its callers use.
/// </summary>
public static class CollectionExtensions
{
	/// <summary>
	/// Removes and returns the first item of the list.
	/// </summary>
	public static T Pop<T>(this List<T> list)
	{
		var item = list[0];
		list.RemoveAt(0);
		return item;
	}

	/// <summary>
	/// Removes and returns every item that matches, in list order.
	/// </summary>
	public static List<T> PopAllThat<T>(this List<T> list, Func<T, bool> predicate)
	{
		var matches = list.Where(predicate).ToList();
		list.RemoveAll(e => matches.Contains(e));
		return matches;
	}

	public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
	{
		foreach (var item in items)
		{
			action(item);
		}
	}
}
