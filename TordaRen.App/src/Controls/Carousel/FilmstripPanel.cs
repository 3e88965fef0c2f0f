/*
 * Panel placing every child at the panel's own width, one after another with a fixed gap. It is
 * meant to be slid as a whole by a translate transform.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TordaRen.App.Controls.Carousel;

/// <summary>
/// Lays its children side by side, each as wide as the panel, separated by <see cref="Gap"/>.
/// </summary>
public sealed class FilmstripPanel : Panel
{
    public const double Gap = 16;

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = availableSize.Width;
        var childSize = new Size(width, availableSize.Height);
        var maxWidth = 0.0;
        var maxHeight = 0.0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(childSize);
            maxWidth = Math.Max(maxWidth, child.DesiredSize.Width);
            maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
        }

        // With unbounded width, the panel reports the widest child instead of infinity.
        return new Size(double.IsInfinity(width) ? maxWidth : width, maxHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var x = 0.0;
        // For a width of 300, the stride is 316, so children land at x = 0, 316, 632 and so on.
        var stride = finalSize.Width + Gap;
        foreach (UIElement child in InternalChildren)
        {
            child.Arrange(new Rect(x, 0, finalSize.Width, finalSize.Height));
            x += stride;
        }

        // The panel's reported size covers one cell only, so later children sit past its right
        // edge until the strip is translated.
        return finalSize;
    }
}
