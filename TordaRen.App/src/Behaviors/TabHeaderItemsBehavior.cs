/*
 * Styles a tab header panel to fit inside its parent Border once the panel loads. Visible TabItems
 * get a left separator on all but the first. The outer tabs get a CornerRadius attached value
 * derived from the Border's radius minus its border thickness, so their corners follow the inner
 * edge of the Border.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace TordaRen.App.Behaviors;

public class TabHeaderItemsBehavior : Behavior<Panel>
{
    /// <summary>
    /// Attached to each TabItem; this behavior only writes it.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached(
        "CornerRadius",
        typeof(CornerRadius),
        typeof(TabHeaderItemsBehavior),
        new PropertyMetadata(default(CornerRadius)));

    public static readonly DependencyProperty SeparatorThicknessProperty = DependencyProperty.Register(
        nameof(SeparatorThickness),
        typeof(double),
        typeof(TabHeaderItemsBehavior),
        new PropertyMetadata(0.0));

    public static CornerRadius GetCornerRadius(DependencyObject obj)
    {
        return (CornerRadius)obj.GetValue(CornerRadiusProperty);
    }

    public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
    {
        obj.SetValue(CornerRadiusProperty, value);
    }

    public double SeparatorThickness
    {
        get => (double)GetValue(SeparatorThicknessProperty);
        set => SetValue(SeparatorThicknessProperty, value);
    }

    protected override void OnAttached()
    {
        // The layout is computed only on Loaded. Later visibility changes are not picked up until
        // the panel loads again.
        AssociatedObject.Loaded += OnHeaderPanelLoaded;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Loaded -= OnHeaderPanelLoaded;
    }

    private void OnHeaderPanelLoaded(object sender, RoutedEventArgs e)
    {
        Update();
    }

    private void Update()
    {
        // Without a Border as the panel's direct visual parent, nothing is changed.
        if (VisualTreeHelper.GetParent(AssociatedObject) is not Border parentBorder)
            return;

        var visibleTabs = new List<TabItem>();
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(AssociatedObject); i++)
        {
            // Only direct visual children that are TabItems with Visibility Visible count; Hidden
            // and Collapsed tabs are skipped.
            if (VisualTreeHelper.GetChild(AssociatedObject, i) is not TabItem tab ||
                tab.Visibility != Visibility.Visible) continue;

            visibleTabs.Add(tab);
        }

        if (visibleTabs.Count == 0)
            return;

        for (var i = 0; i < visibleTabs.Count; i++)
        {
            var tab = visibleTabs[i];

            tab.BorderThickness = i == 0
                ? new Thickness()
                : new Thickness(SeparatorThickness, 0, 0, 0);
        }

        var outerCornerRadius = parentBorder.CornerRadius;
        var outerBorderThickness = parentBorder.BorderThickness;

        // The inner radius is the outer radius minus the thicker adjoining border side, floored at
        // 0. For example, a radius of 8 with left 1 and top 2 gives 6.
        var effectiveTopLeft = Math.Max(0, outerCornerRadius.TopLeft - Math.Max(outerBorderThickness.Left, outerBorderThickness.Top));
        var effectiveTopRight = Math.Max(0, outerCornerRadius.TopRight - Math.Max(outerBorderThickness.Right, outerBorderThickness.Top));
        var effectiveBottomRight = Math.Max(0, outerCornerRadius.BottomRight - Math.Max(outerBorderThickness.Right, outerBorderThickness.Bottom));
        var effectiveBottomLeft = Math.Max(0, outerCornerRadius.BottomLeft - Math.Max(outerBorderThickness.Left, outerBorderThickness.Bottom));

        // A single tab takes all four corners. Otherwise only the first and last tabs are given a
        // radius, and middle tabs keep whatever value they had.
        if (visibleTabs.Count == 1)
        {
            SetCornerRadius(visibleTabs[0], new CornerRadius(effectiveTopLeft, effectiveTopRight, effectiveBottomRight, effectiveBottomLeft));
        }
        else
        {
            SetCornerRadius(visibleTabs[0], new CornerRadius(effectiveTopLeft, 0, 0, effectiveBottomLeft));
            SetCornerRadius(visibleTabs[visibleTabs.Count - 1], new CornerRadius(0, effectiveTopRight, effectiveBottomRight, 0));
        }
    }
}
