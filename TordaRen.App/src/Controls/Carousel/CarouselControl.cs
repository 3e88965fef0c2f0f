using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.Controls.Carousel;

/// <summary>
/// A horizontal paging carousel built as one strip of page cells with edge clones, so the last
/// page slides straight into the first with no reverse pan, under a tap-to-jump dot indicator.
///
/// The <see cref="FilmstripPanel"/> lays the cells side by side with 16px gaps at the viewport's
/// width, and the whole strip slides with a <see cref="TranslateTransform"/>.
/// </summary>
public sealed partial class CarouselControl : UserControl
{
    /// <summary>
    /// Dot sizes in device-independent pixels; the collapsed width matches the dot's fixed 9px
    /// height, so an unselected dot draws as a circle.
    /// </summary>
    private const double DotCollapsedWidth = 9;
    private const double DotExpandedWidth = 21;
    /// <summary>
    /// A release within this many pixels of the press point counts as a tap, not a drag.
    /// </summary>
    private const double TapThreshold = 10;
    /// <summary>
    /// Moves at or under this many pixels neither grab the strip nor stop a running slide.
    /// </summary>
    private const double DragDeadZone = 2;
    /// <summary>
    /// A drag must cover a quarter of the viewport width to change page; at 400px wide that is
    /// 100px.
    /// </summary>
    private const double DragCommitFraction = 0.25;

    private static readonly System.Windows.Media.Color DotActiveColor = System.Windows.Media.Color.FromRgb(0x09, 0x80, 0xFE);
    private static readonly System.Windows.Media.Color DotInactiveColor = System.Windows.Media.Color.FromRgb(0xDE, 0xE5, 0xED);

    private readonly DispatcherTimer _timer = new();
    private List<object> _items = new();
    private int _cellCount;
    /// <summary>
    /// Bumped whenever a slide is superseded, so a stale slide's Completed handler can tell it no
    /// longer owns the strip.
    /// </summary>
    private int _animGeneration;
    /// <summary>
    /// Set while the control writes SelectedIndex itself, so OnSelectedIndexChanged does not start
    /// a second, competing slide.
    /// </summary>
    private bool _suppressIndexAnimation;

    // Manual-gesture state (mouse drag or tap)
    private System.Windows.Point _dragStart;
    private double _dragBaseX;
    private bool _dragging;
    private bool _drivingStrip;
    private int _previewIndex;

    /// <summary>
    /// Strip contents: a clone of the last item, every item, then a clone of the first; for items
    /// A,B,C this is C,A,B,C,A.
    /// </summary>
    public ObservableCollection<object> Cells { get; } = [];

    public ObservableCollection<DotItem> Dots { get; } = [];

    public CarouselControl()
    {
        InitializeComponent();
        SelectDotCommand = new RelayCommand<int>(OnSelectDotExecuted);
        // Each tick advances one page forward, wrapping from the last page to the first.
        _timer.Tick += (_, _) => Navigate(1, SlideTiming.Auto);
        Unloaded += (_, _) => _timer.Stop();
        Loaded += (_, _) => RestartTimerIteration();
    }

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselControl),
            new PropertyMetadata(null, OnItemsSourceChanged));

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(CarouselControl));

    public DataTemplate? ItemTemplate
    {
        get => (DataTemplate?)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public static readonly DependencyProperty SelectedIndexProperty =
        DependencyProperty.Register(nameof(SelectedIndex), typeof(int), typeof(CarouselControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedIndexChanged));

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    public static readonly DependencyProperty AutoAdvanceIntervalProperty =
        DependencyProperty.Register(nameof(AutoAdvanceInterval), typeof(TimeSpan), typeof(CarouselControl),
            new PropertyMetadata(TimeSpan.Zero, OnAutoAdvanceIntervalChanged));

    /// <summary>
    /// How long the strip holds on each cell before advancing on its own.
    /// </summary>
    public TimeSpan AutoAdvanceInterval
    {
        get => (TimeSpan)GetValue(AutoAdvanceIntervalProperty);
        set => SetValue(AutoAdvanceIntervalProperty, value);
    }

    public ICommand SelectDotCommand { get; }

    private double ViewportWidth => Viewport.ActualWidth;

    private double Stride => ViewportWidth + FilmstripPanel.Gap;

    /// <summary>
    /// A dot tap slides straight to its page (direction 0) and gives the new page a full interval
    /// before auto-advance.
    /// </summary>
    public void OnSelectDotExecuted(int index)
    {
        GoTo(index, 0, SlideTiming.Interactive);
        RestartTimerIteration();
    }

    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var p = (CarouselControl)d;
        // A null source is treated as an empty list, which leaves no cells, no dots and a disabled
        // carousel.
        p._items = e.NewValue is IEnumerable enumerable ? enumerable.Cast<object>().ToList() : [];
        p.RebuildCells();
        p.RebuildDots();
        p.SetIndexInternal(0);
        // Deferred to Loaded priority because the viewport may have no width yet; positioning now
        // would use a stride of only the gap.
        p.Dispatcher.BeginInvoke(new Action(p.PositionWithoutAnimation), DispatcherPriority.Loaded);
        p.RestartTimerIteration();
    }

    private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var p = (CarouselControl)d;
        if (p._suppressIndexAnimation)
        {
            return;
        }

        // An external index change (for example through the two-way binding) slides directly; the
        // value is assumed to be in 0.._cellCount-1.
        var index = (int)e.NewValue;
        p.ShowSelectedDot(index, SlideTiming.Auto);
        // Strip cell = index + 1 because cell 0 is the leading clone.
        p.AnimateToCell(index + 1, SlideTiming.Auto);
    }

    private static void OnAutoAdvanceIntervalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((CarouselControl)d).RestartTimerIteration();
    }

    private void RebuildCells()
    {
        Cells.Clear();
        _cellCount = _items.Count;
        if (_items.Count == 0)
        {
            return;
        }

        // Leading clone lets a backward wrap from the first page slide left onto it before parking
        // on the real last cell.
        Cells.Add(_items[^1]);
        foreach (var item in _items)
        {
            Cells.Add(item);
        }

        // Trailing clone lets a forward wrap from the last page slide onto it, then park on the
        // real first cell at index 1.
        Cells.Add(_items[0]);
    }

    private void RebuildDots()
    {
        Dots.Clear();
        for (var i = 0; i < _items.Count; i++)
        {
            var selected = i == 0;
            var dot = new DotItem { Index = i, IsSelected = selected, Width = DotWidth(selected) };
            dot.Fill.Color = DotColor(selected);
            Dots.Add(dot);
        }
    }

    /// <summary>
    /// Pushes the idle timer a full interval out from now.
    /// </summary>
    private void RestartTimerIteration()
    {
        _timer.Stop();
        // A zero interval leaves auto-advance off; the interval is reread each restart so a
        // changed value takes effect.
        if (AutoAdvanceInterval == TimeSpan.Zero)
        {
            return;
        }

        _timer.Interval = AutoAdvanceInterval;
        _timer.Start();
    }

    private void Navigate(int direction, SlideTiming timing)
    {
        if (_cellCount == 0)
        {
            return;
        }

        // Adding _cellCount keeps the result non-negative for direction -1; from 0 of 3 pages, (0
        // - 1 + 3) % 3 = 2.
        var nextIndex = (SelectedIndex + direction + _cellCount) % _cellCount;
        GoTo(nextIndex, direction, timing);
    }

    /// <summary>
    /// Selects <paramref name="newIndex"/> and slides the strip one cell in
    /// <paramref name="direction"/> (or straight to the new cell when the direction is 0), then
    /// parks it on the new cell's own position, so a wrap lands on the edge clone first.
    /// </summary>
    private void GoTo(int newIndex, int direction, SlideTiming timing)
    {
        if (_cellCount == 0)
        {
            return;
        }

        var oldCell = SelectedIndex + 1;
        // A one-step move travels to the neighbouring strip cell, which on a wrap is a clone: from
        // page 2 of 3 (cell 3) forward, travel is cell 4, commit is cell 1.
        var travelCell = direction == 0 ? newIndex + 1 : oldCell + direction;

        SetIndexInternal(newIndex);
        ShowSelectedDot(newIndex, timing);

        AnimateToCell(travelCell, newIndex + 1, timing);
    }

    private void AnimateToCell(int cell, SlideTiming timing)
    {
        AnimateToCell(cell, cell, timing);
    }

    /// <param name="cell">The strip cell (cell 0 is the leading clone of the last item, so the
    /// selected item's cell is <c>SelectedIndex + 1</c>) the slide travels to.</param>
    /// <param name="commitCell">The cell the strip is parked on once the slide completes.</param>
    private void AnimateToCell(int cell, int commitCell, SlideTiming timing)
    {
        // With no width the stride is just the gap, so there is nothing meaningful to slide over.
        if (ViewportWidth <= 0)
        {
            // No real width to animate over (this only happens before the first layout pass or if
            // the control is collapsed) — just park exactly.
            PositionWithoutAnimation();
            return;
        }

        var stride = Stride;
        var target = -cell * stride;
        var committedX = -commitCell * stride;
        // Start from the equivalent of the current offset nearest to the target when that
        // equivalent still lies on the strip, so the slide takes the short way where it can.
        var foldedX = FoldNear(TrackTransform.X, target, _cellCount * stride);
        var currentX = foldedX <= 0 && foldedX >= -(_cellCount + 1) * stride ? foldedX : TrackTransform.X;

        // Clears any running animation first so the local X write below actually shows; an
        // animated value would override it.
        TrackTransform.BeginAnimation(TranslateTransform.XProperty, null);
        TrackTransform.X = currentX;

        var generation = ++_animGeneration;
        var slide = timing.To(target);
        slide.Completed += (_, _) =>
        {
            // A newer slide or a drag has taken over; parking now would yank the strip away from
            // it.
            if (generation != _animGeneration)
            {
                return;
            }

            // Snapping from a clone cell to its real cell is invisible because both show the same
            // item at the same offset.
            TrackTransform.X = committedX;
            // Removing the finished animation lets the committed local value show instead of the
            // animation's held end value.
            TrackTransform.BeginAnimation(TranslateTransform.XProperty, null);
        };

        TrackTransform.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private void ShowSelectedDot(int index, SlideTiming timing)
    {
        // Tracked so drag previews only re-animate dots when the previewed page actually changes.
        _previewIndex = index;
        foreach (var dot in Dots)
        {
            var selected = dot.Index == index;
            dot.IsSelected = selected;
            dot.BeginAnimation(DotItem.WidthProperty, timing.To(DotWidth(selected)));
            dot.Fill.BeginAnimation(SolidColorBrush.ColorProperty, timing.To(DotColor(selected)));
        }
    }

    private static double DotWidth(bool selected)
    {
        return selected ? DotExpandedWidth : DotCollapsedWidth;
    }

    private static System.Windows.Media.Color DotColor(bool selected)
    {
        return selected ? DotActiveColor : DotInactiveColor;
    }

    /// <summary>
    /// Shifts x by whole periods until it lies within half a period of target; with period 1200 and
    /// target -400, x = -3200 becomes -800.
    /// </summary>
    private static double FoldNear(double x, double target, double period)
    {
        if (period <= 0)
        {
            return x;
        }

        while (x - target > period / 2)
        {
            x -= period;
        }

        while (target - x > period / 2)
        {
            x += period;
        }

        return x;
    }

    private void PositionWithoutAnimation()
    {
        // Invalidates any pending slide Completed handler so it cannot later park the strip
        // somewhere else.
        _animGeneration++;
        TrackTransform.BeginAnimation(TranslateTransform.XProperty, null);
        TrackTransform.X = -(SelectedIndex + 1) * Stride;
    }

    private void SetIndexInternal(int index)
    {
        _suppressIndexAnimation = true;
        SelectedIndex = index;
        _suppressIndexAnimation = false;
    }

    private void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            // Re-center the strip once real layout sizes arrive.
            PositionWithoutAnimation();
        }
    }

    // ─────────────────────────────────────────────
    // Manual gestures — mouse drag and tap.
    // ─────────────────────────────────────────────

    private void OnGestureDown(object sender, MouseButtonEventArgs e)
    {
        if (_cellCount == 0)
        {
            return;
        }

        _dragStart = e.GetPosition(Viewport);
        _dragging = true;
        _drivingStrip = false;
        _previewIndex = SelectedIndex;
        // Auto-advance is held while the pointer is down; OnGestureUp restarts it.
        _timer.Stop();
        ((UIElement)sender).CaptureMouse();
    }

    private void OnGestureMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        var viewportWidth = ViewportWidth;
        var delta = e.GetPosition(Viewport).X - _dragStart.X;
        if (Math.Abs(delta) <= DragDeadZone)
        {
            return;
        }

        if (!_drivingStrip)
        {
            // Grabbing happens only once per gesture, on the first move past the dead zone.
            TakeStripOverFromAnimation(delta);
        }

        if (viewportWidth > 0)
        {
            // The strip can be dragged at most one full cell either way, so a drag never reveals
            // past the clone cells.
            delta = Math.Clamp(delta, -Stride, Stride);
        }

        // _dragBaseX was chosen so this equals the on-screen offset at takeover, avoiding a jump.
        TrackTransform.X = _dragBaseX + delta;
        if (viewportWidth > 0)
        {
            PreviewSelection(delta, viewportWidth);
        }
    }

    /// <summary>
    /// Stops a slide that is mid-travel when a drag grabs the strip, so the drag works from the
    /// strip's current on-screen offset rather than jumping back to a cell's exact offset.
    /// </summary>
    private void TakeStripOverFromAnimation(double delta)
    {
        _drivingStrip = true;
        _animGeneration++;

        var currentX = TrackTransform.X;
        TrackTransform.BeginAnimation(TranslateTransform.XProperty, null);
        // Subtracts the delta already moved so later moves, which add the full delta from the
        // press point, continue from here.
        _dragBaseX = currentX - delta;
        TrackTransform.X = currentX;
    }

    private void PreviewSelection(double delta, double width)
    {
        var commitDelta = width * DragCommitFraction;
        // Dragging left (negative delta) previews the next page, dragging right the previous one.
        int direction = delta <= -commitDelta ? 1
            : delta >= commitDelta ? -1
            : 0;
        var nextIndex = (SelectedIndex + direction + _cellCount) % _cellCount;
        if (nextIndex != _previewIndex)
        {
            ShowSelectedDot(nextIndex, SlideTiming.Interactive);
        }
    }

    private void OnGestureUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        var element = (UIElement)sender;
        if (element.IsMouseCaptured)
        {
            element.ReleaseMouseCapture();
        }

        var position = e.GetPosition(Viewport);
        var delta = position.X - _dragStart.X;
        var width = ViewportWidth;
        // A tap uses the release position, not the press position, to pick the side.
        if (Math.Abs(delta) < TapThreshold)
        {
            // Plain tap: jump one page toward whichever side of the viewport was tapped.
            Navigate(position.X > width / 2 ? 1 : -1, SlideTiming.Interactive);
        }
        else if (Math.Abs(delta) >= width * DragCommitFraction)
        {
            // Same rule as PreviewSelection, so the committed page matches the dot shown during
            // the drag.
            Navigate(delta < 0 ? 1 : -1, SlideTiming.Interactive);
        }
        else
        {
            // Drop below threshold: slide the strip back to the current selection.
            AnimateToCell(SelectedIndex + 1, SlideTiming.Interactive);
        }
        RestartTimerIteration();
    }

    /// <summary>
    /// Pairs a duration with an easing so the strip and the dots animate in step.
    /// </summary>
    private readonly record struct SlideTiming(Duration Duration, IEasingFunction Easing)
    {
        public static readonly SlideTiming Auto = new(new Duration(TimeSpan.FromMilliseconds(350)), CubicBezierEase.EaseInOut);
        public static readonly SlideTiming Interactive = new(new Duration(TimeSpan.FromMilliseconds(285)), CubicBezierEase.Standard);

        public DoubleAnimation To(double value) => new(value, Duration) { EasingFunction = Easing };

        public ColorAnimation To(System.Windows.Media.Color value) => new(value, Duration) { EasingFunction = Easing };
    }
}
