/*
 * One page-indicator dot holding its index, selection flag, width and brush. As an Animatable, its
 * Width can be driven by BeginAnimation.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TordaRen.App.Controls.Carousel;

/// <summary>
/// One dot of the carousel's page indicator; its width and fill are animated directly.
/// </summary>
public sealed class DotItem : Animatable
{
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(DotItem), new PropertyMetadata(false));

    public static readonly DependencyProperty WidthProperty =
        DependencyProperty.Register(nameof(Width), typeof(double), typeof(DotItem), new PropertyMetadata(0d));

    /// <summary>
    /// Required and init-only, so the index is fixed at creation.
    /// </summary>
    public required int Index { get; init; }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public double Width
    {
        get => (double)GetValue(WidthProperty);
        set => SetValue(WidthProperty, value);
    }

    /// <summary>
    /// The brush instance is kept for the dot's life, and its Color is animated in place rather
    /// than the brush being replaced.
    /// </summary>
    public SolidColorBrush Fill { get; } = new();

    /// <summary>
    /// Freezable cloning starts from this factory, and the required Index has to be passed here for
    /// the copy to be constructed.
    /// </summary>
    protected override Freezable CreateInstanceCore()
    {
        return new DotItem { Index = Index };
    }
}
