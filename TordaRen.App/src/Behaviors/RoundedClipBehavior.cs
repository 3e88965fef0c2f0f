/*
 * Attached property that clips an element to a rounded rectangle matching its current size. The
 * clip is rebuilt on Loaded and on every size change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TordaRen.App.Behaviors;

public static class RoundedClipBehavior
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool),
            typeof(RoundedClipBehavior), new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Handlers are added only when the value becomes true.
        if (d is FrameworkElement el && (bool)e.NewValue)
        {
            el.SizeChanged += (_, _) => UpdateClip(el);
            el.Loaded += (_, _) => UpdateClip(el);
        }
    }

    private static void UpdateClip(FrameworkElement el)
    {
        // Only a Border's top-left radius is used, for all four corners. Any other element gets
        // radius 0, which is a plain rectangular clip.
        var radius = el is Border border ? border.CornerRadius.TopLeft : 0;
        el.Clip = new RectangleGeometry(new Rect(0, 0, el.ActualWidth, el.ActualHeight), radius, radius);
    }
}
