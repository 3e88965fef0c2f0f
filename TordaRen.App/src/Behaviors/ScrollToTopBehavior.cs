/*
 * Scrolls the attached ScrollViewer back to the top whenever the bound tab index changes.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace TordaRen.App.Behaviors;

public class ScrollToTopBehavior : Behavior<ScrollViewer>
{
    public static readonly DependencyProperty SelectedTabIndexProperty =
        DependencyProperty.Register(nameof(SelectedTabIndex), typeof(int), typeof(ScrollToTopBehavior),
            new PropertyMetadata(0, OnSelectedTabChanged));

    public int SelectedTabIndex
    {
        get => (int)GetValue(SelectedTabIndexProperty);
        set => SetValue(SelectedTabIndexProperty, value);
    }

    /// <summary>
    /// Any change triggers the scroll; the new index value itself is not used.
    /// </summary>
    private static void OnSelectedTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollToTopBehavior behavior)
            behavior.ScrollToTop();
    }

    private void ScrollToTop()
    {
        var scrollViewer = AssociatedObject;

        if (scrollViewer is null)
            return;

        // Stops a running smooth scroll first, since its next frame would write its stored target
        // offset back.
        SmoothScrollBehavior.StopAnimation();
        scrollViewer.ScrollToTop();
        // Repeated at Loaded priority, which runs after layout, so it still applies once the new
        // tab's content has changed the scroll extent.
        scrollViewer.Dispatcher.InvokeAsync(scrollViewer.ScrollToTop, System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
