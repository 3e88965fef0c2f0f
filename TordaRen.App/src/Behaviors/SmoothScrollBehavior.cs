/*
 * Gives ScrollViewers momentum-based wheel scrolling. Wheel input adds to a velocity, and a
 * per-frame Rendering handler applies friction, moves a target offset and clamps it. The state is
 * static and shared, so only one viewer animates at a time. StopAnimation ends the loop and is
 * also called from outside, for example by ScrollToTopBehavior.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TordaRen.App.Behaviors;

public static class SmoothScrollBehavior
{
    /// <summary>
    /// Shared by all viewers; _activeScrollViewer says which one the values belong to.
    /// </summary>
    private static double _targetOffset;
    private static double _currentVelocity;
    private static ScrollViewer? _activeScrollViewer;
    private static bool _isAnimating;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(SmoothScrollBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static readonly DependencyProperty SpeedFactorProperty =
        DependencyProperty.RegisterAttached("SpeedFactor", typeof(double), typeof(SmoothScrollBehavior),
            new PropertyMetadata(1.0));

    public static readonly DependencyProperty FrictionProperty =
        DependencyProperty.RegisterAttached("Friction", typeof(double), typeof(SmoothScrollBehavior),
            new PropertyMetadata(0.90));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    public static double GetSpeedFactor(DependencyObject obj) => (double)obj.GetValue(SpeedFactorProperty);

    public static void SetSpeedFactor(DependencyObject obj, double value) => obj.SetValue(SpeedFactorProperty, value);

    public static double GetFriction(DependencyObject obj) => (double)obj.GetValue(FrictionProperty);

    public static void SetFriction(DependencyObject obj, double value) => obj.SetValue(FrictionProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer scrollViewer) return;

        // Removing first keeps the handler from being attached twice when the value is set
        // repeatedly.
        scrollViewer.PreviewMouseWheel -= OnPreviewMouseWheel;

        if ((bool)e.NewValue)
            scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
    }

    private static void OnPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer) return;

        // Marking the event handled suppresses the viewer's own wheel scrolling.
        e.Handled = true;
        // When a different viewer takes over mid-animation, its own offset becomes the target, but
        // the accumulated velocity carries over.
        if (_isAnimating && !ReferenceEquals(_activeScrollViewer, scrollViewer))
            _targetOffset = scrollViewer.VerticalOffset;
        _activeScrollViewer = scrollViewer;

        double speed = GetSpeedFactor(scrollViewer);
        // Delta is usually 120 per notch
        _currentVelocity += (-(e.Delta / 120.0)) * speed * 40;

        if (!_isAnimating)
        {
            _isAnimating = true;
            // The target is read from the viewer when an animation starts or the viewer changes. Any other offset
            // change made during the animation is overwritten on the next frame.
            _targetOffset = scrollViewer.VerticalOffset;
            CompositionTarget.Rendering += OnRendering;
        }
    }

    private static void OnRendering(object? sender, EventArgs e)
    {
        if (_activeScrollViewer is null)
        {
            StopAnimation();
            return;
        }

        // Apply friction
        var friction = GetFriction(_activeScrollViewer);
        // With friction 0.9, a velocity of 40 becomes 36 on the first frame. Values of 1 or more
        // never shrink it.
        _currentVelocity *= friction;

        // Update target
        _targetOffset += _currentVelocity;
        // Clamped to the valid range, so scrolling past either end stops at 0 or ScrollableHeight.
        _targetOffset = Math.Max(0, Math.Min(_targetOffset, _activeScrollViewer.ScrollableHeight));

        // Apply to scroll viewer
        _activeScrollViewer.ScrollToVerticalOffset(_targetOffset);

        // From 40 with friction 0.9, the velocity drops below 0.1 after about 57 frames.
        if (Math.Abs(_currentVelocity) < 0.1)
        {
            StopAnimation();
        }
    }

    /// <summary>
    /// Does not reset _targetOffset; it is read again from the viewer when the next animation
    /// starts.
    /// </summary>
    public static void StopAnimation()
    {
        CompositionTarget.Rendering -= OnRendering;
        _isAnimating = false;
        _currentVelocity = 0;
        _activeScrollViewer = null;
    }
}
