/*
 * Depth-first search of the visual tree for the first child of type T, returning null when none is
 * found.
 */
using System.Windows;
using System.Windows.Media;

namespace TordaRen.App.Helpers;

public static class UIHelper
{
	public static T? FindChild<T>(DependencyObject parent, string? childName) where T : DependencyObject
	{
		var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
		for (int i = 0; i < childrenCount; i++)
		{
			var child = VisualTreeHelper.GetChild(parent, i);

			if (child is not T)
			{
				var childItem = FindChild<T>(child, childName);
				if (childItem is not null)
				{
					return childItem;
				}
			}
			else if (!string.IsNullOrEmpty(childName))
			{
				if (child is FrameworkElement frameworkElement && frameworkElement.Name == childName)
				{
					return (T)child;
				}
			}
			else
			{
				return (T)child;
			}
		}

		return default;
	}
}
