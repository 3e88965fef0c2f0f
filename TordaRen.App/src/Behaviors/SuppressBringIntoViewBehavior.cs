/*
 * Attached property that stops an element's RequestBringIntoView event from propagating further.
 * Ancestor scroll containers then do not scroll to it when it or a descendant asks to be shown.
 */
using System.Windows;

namespace TordaRen.App.Behaviors;

public static class SuppressBringIntoViewBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SuppressBringIntoViewBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        // Removing first prevents a double subscription.
        element.RequestBringIntoView -= OnRequestBringIntoView;

        if ((bool)e.NewValue)
            element.RequestBringIntoView += OnRequestBringIntoView;
    }

    private static void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Reads the current value instead of assuming true. This keeps it correct even if a
        // handler stays attached.
        if (sender is DependencyObject owner)
            e.Handled = GetIsEnabled(owner);
    }
}
