/*
 * Lazily yields every descendant of type T in breadth-first order, nearest levels first. The
 * starting element itself is never yielded, and matches are still enqueued, so T elements nested
 * inside other T elements are found.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TordaRen.App.Extensions;

public static class DependencyObjectExtensions
{
	public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent)
		where T : DependencyObject
	{
		var toVisit = new Queue<DependencyObject>(new List<DependencyObject>
			{
				parent
			});

		while (toVisit.Count > 0)
		{
			var current = toVisit.Dequeue();
			var count = VisualTreeHelper.GetChildrenCount(current);

			for (var i = 0; i < count; i++)
			{
				var child = VisualTreeHelper.GetChild(current, i);
				if (child is T typedChild)
				{
					yield return typedChild;
				}

				toVisit.Enqueue(child);
			}
		}
	}
}
