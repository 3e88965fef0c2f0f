/*
 * Hosts a tiled map surface inside a templated control and lets the user pan and zoom it by mouse
 * drag, mouse wheel, touchpad gestures and programmatic calls. All view state lives in two
 * template transforms: a ScaleTransform for zoom and a TranslateTransform for the map offset, both
 * handed to the map surface in OnApplyTemplate. Input flows through ZoomCentered, ZoomToRatioAt or
 * PanBy into Scale and MoveToInternal. MoveToInternal clamps the offset so the map's edges are not
 * pulled inside the viewport, and Scale and Transform apply values either at once or by eased
 * animation, then raise ViewChanged. ZoomRatio mirrors the target scale, and
 * _suppressZoomRatioChanged lets internal code update it without its change callback starting
 * another Scale. Wheel messages arrive through a hook on the hosting window that is installed on
 * Loaded and removed on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TordaRen.App.Core.Map;
using TordaRen.App.Helpers;
using TordaRen.App.ViewModels.Map;

namespace TordaRen.App.Controls.Map;

/// <summary>
/// The template must supply these four named parts. OnApplyTemplate casts them directly, so a part
/// of the wrong type throws InvalidCastException there, and a missing container or map surface
/// throws on first use.
/// </summary>
[TemplatePart(Name = PartContainerName, Type = typeof(Grid))]
[TemplatePart(Name = PartMapSurfaceName, Type = typeof(TiledMapSurface))]
[TemplatePart(Name = PartScaleTransformName, Type = typeof(ScaleTransform))]
[TemplatePart(Name = PartTranslateTransformName, Type = typeof(TranslateTransform))]
public class ZoomAndPanControl : UserControl
{
    private const string PartContainerName = "PART_Container";
    private const string PartMapSurfaceName = "PART_MapSurface";
    private const string PartScaleTransformName = "PART_ScaleTransform";
    private const string PartTranslateTransformName = "PART_TranslateTransform";
    /// <summary>
    /// Each wheel notch or centred zoom step multiplies or divides the on-screen scale by this,
    /// e.g. from 1.0 one step in gives 1.2 and two steps give 1.44.
    /// </summary>
    private const double ZoomFactorDefault = 1.2;
    private const double MinZoomRatioDefault = 1.0;
    private const double MaxZoomRatioDefault = 10.0;
    private const double ZoomRatioDefault = 1.0;
    /// <summary>
    /// Used by Scale and Transform when no duration override is passed; MoveToPoint passes the
    /// longer duration so centring on a server is slower.
    /// </summary>
    private static readonly TimeSpan DefaultAnimationDuration = TimeSpan.FromMilliseconds(225);
    private static readonly TimeSpan MoveToPointAnimationDuration = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Window message ids for the vertical and horizontal wheel; MkControl is the Ctrl bit in the
    /// key-state low word of wParam, and WheelDelta is one notch of a discrete wheel.
    /// </summary>
    private const int WmMouseWheel = 0x020A;
    private const int WmMouseHWheel = 0x020E;
    private const int MkControl = 0x0008;
    private const int WheelDelta = 120;
    private const double TouchpadPanSpeed = 1; // pixels panned per wheel delta unit
    private const double RawTouchpadPanSpeed = 1200; // pixels panned per unit of raw touchpad delta

    /// <summary>
    /// Initial placement happens only on the first Loaded; later Loaded events keep the current
    /// view.
    /// </summary>
    private bool _isFirstLoaded = true;
    /// <summary>
    /// Number of ScaleX animations still running; while it is above zero tile fetching is suspended
    /// and drag moves are skipped. It is reset to zero whenever scale is set without animation.
    /// </summary>
    private int _activeScaleAnimationsCount;
    private HwndSource? _hwndSource;
    private TouchpadGestureListener? _touchpad;
    /// <summary>
    /// Read by OnZoomRatioChanged to decide whether an externally set ZoomRatio animates; ZoomTo
    /// sets it, and ZoomCentered and ZoomToRatioAt set it back to true.
    /// </summary>
    private bool _useAnimationOnSetZoomRatio = true;
    private Grid? _container;
    private TiledMapSurface? _mapSurface;
    private ScaleTransform? _scaleTransform;
    private TranslateTransform? _translateTransform;
    /// <summary>
    /// Relative to this control; each drag move pans by the difference from this point.
    /// </summary>
    private Point _lastMousePosition;
    private bool _isDragging;
    private bool _suppressZoomRatioChanged;

    /// <summary>
    /// Raised after every Scale and Transform call, so for animated changes it fires when the
    /// animation starts, not when it ends.
    /// </summary>
    public event EventHandler? ViewChanged;

    static ZoomAndPanControl()
    {
        // Makes the control pick up the style and template keyed by its own type instead of the
        // UserControl one.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ZoomAndPanControl), new FrameworkPropertyMetadata(typeof(ZoomAndPanControl)));
    }

    #region Dependency Properties

    public static readonly DependencyProperty ZoomFactorProperty = DependencyProperty.Register(
        nameof(ZoomFactor),
        typeof(double),
        typeof(ZoomAndPanControl),
        new FrameworkPropertyMetadata(ZoomFactorDefault, null, OnCoerceZoomFactor));

    public double ZoomFactor
    {
        get => (double)GetValue(ZoomFactorProperty);
        set => SetValue(ZoomFactorProperty, value);
    }

    /// <summary>
    /// NaN and infinity keep the old factor; anything below 1 is raised to 1 so a zoom-in step
    /// never shrinks the map, e.g. 0.5 becomes 1, which makes every zoom step a no-op.
    /// </summary>
    private static object OnCoerceZoomFactor(DependencyObject d, object baseValue)
    {
        var current = ((ZoomAndPanControl)d).ZoomFactor;
        var updated = (double)baseValue;

        return double.IsNaN(updated) || double.IsInfinity(updated) ? current : Math.Max(updated, 1);
    }

    public static readonly DependencyProperty ZoomRatioProperty = DependencyProperty.Register(
        nameof(ZoomRatio),
        typeof(double),
        typeof(ZoomAndPanControl),
        new FrameworkPropertyMetadata(1.0, OnZoomRatioChanged, OnCoerceZoomRatio));

    public double ZoomRatio
    {
        get => (double)GetValue(ZoomRatioProperty);
        set => SetValue(ZoomRatioProperty, value);
    }

    /// <summary>
    /// Handles ZoomRatio changes that come from outside, such as bindings or ZoomTo. Internal
    /// callers set the suppress flag because they scale themselves. Before the template is applied
    /// nothing is scaled, and the first Loaded applies ZoomRatio instead.
    /// </summary>
    private static void OnZoomRatioChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var current = (ZoomAndPanControl)d;
        if (current._suppressZoomRatioChanged)
        {
            return;
        }

        var newZoomRatio = (double)e.NewValue;

        if (current._scaleTransform != null)
        {
            // Only the scale changes on this path; the translate offset is left as it is.
            current.Scale(newZoomRatio, newZoomRatio, current._useAnimationOnSetZoomRatio);
        }
    }

    /// <summary>
    /// NaN or infinity falls back to the current value, then the result is clamped to the min and
    /// max, e.g. 15 with a maximum of 10 becomes 10.
    /// </summary>
    private static object OnCoerceZoomRatio(DependencyObject d, object baseValue)
    {
        var current = (ZoomAndPanControl)d;
        var currentValue = current.ZoomRatio;
        var maxValue = current.MaxZoomRatio;
        var minValue = current.MinZoomRatio;
        var updatedValue = (double)baseValue;

        if (double.IsNaN(updatedValue) || double.IsInfinity(updatedValue))
        {
            updatedValue = currentValue;
        }

        updatedValue = double.Clamp(updatedValue, minValue, maxValue);

        return updatedValue;
    }
    public static readonly DependencyProperty MinZoomRatioProperty = DependencyProperty.Register(
        nameof(MinZoomRatio),
        typeof(double),
        typeof(ZoomAndPanControl),
        new FrameworkPropertyMetadata(MinZoomRatioDefault, OnMinZoomRatioChanged, OnCoerceMinZoomRatio));

    public double MinZoomRatio
    {
        get => (double)GetValue(MinZoomRatioProperty);
        set => SetValue(MinZoomRatioProperty, value);
    }

    /// <summary>
    /// Coercion of ZoomRatio is not rerun here, so a current zoom below the new minimum is
    /// explicitly zoomed up to it, with animation.
    /// </summary>
    private static void OnMinZoomRatioChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var current = (ZoomAndPanControl)d;
        var likelyMinValue = (double)e.NewValue;

        if (current.ZoomRatio < likelyMinValue)
        {
            current.ZoomTo(likelyMinValue);
        }
    }

    /// <summary>
    /// Rejects NaN, infinity and negative values by keeping the current minimum, and caps the
    /// result at MaxZoomRatio, e.g. 12 with a maximum of 10 becomes 10.
    /// </summary>
    private static object OnCoerceMinZoomRatio(DependencyObject d, object baseValue)
    {
        var current = (ZoomAndPanControl)d;
        var currentValue = current.MinZoomRatio;
        var likelyMaxValue = (double)baseValue;

        return double.IsNaN(likelyMaxValue) || double.IsInfinity(likelyMaxValue) || likelyMaxValue < 0
            ? currentValue
            : Math.Min(likelyMaxValue, current.MaxZoomRatio);
    }

    public static readonly DependencyProperty MaxZoomRatioProperty = DependencyProperty.Register(
        nameof(MaxZoomRatio),
        typeof(double),
        typeof(ZoomAndPanControl),
        new FrameworkPropertyMetadata(MaxZoomRatioDefault, OnMaxZoomRatioChanged, OnCoerceMaxZoomRatio));

    public double MaxZoomRatio
    {
        get => (double)GetValue(MaxZoomRatioProperty);
        set => SetValue(MaxZoomRatioProperty, value);
    }

    /// <summary>
    /// Mirrors the minimum handler: a current zoom above the new maximum is zoomed down to it.
    /// </summary>
    private static void OnMaxZoomRatioChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var current = (ZoomAndPanControl)d;
        var likelyMaxValue = (double)e.NewValue;

        if (current.ZoomRatio > likelyMaxValue)
        {
            current.ZoomTo(likelyMaxValue);
        }
    }

    /// <summary>
    /// Rejects NaN, infinity and negative values, and raises the result to MinZoomRatio, e.g. 0.5
    /// with a minimum of 1 becomes 1.
    /// </summary>
    private static object OnCoerceMaxZoomRatio(DependencyObject d, object baseValue)
    {
        var current = (ZoomAndPanControl)d;
        var currentValue = current.MaxZoomRatio;
        var likelyMaxValue = (double)baseValue;

        return double.IsNaN(likelyMaxValue) || double.IsInfinity(likelyMaxValue) || likelyMaxValue < 0
            ? currentValue
            : Math.Max(likelyMaxValue, current.MinZoomRatio);
    }

    public static readonly DependencyProperty ServersProperty = DependencyProperty.Register(
        nameof(Servers),
        typeof(ObservableRangeCollection<VpnMapServerViewModel>),
        typeof(ZoomAndPanControl),
        new PropertyMetadata(new ObservableRangeCollection<VpnMapServerViewModel>()));

    public ObservableRangeCollection<VpnMapServerViewModel> Servers
    {
        get => (ObservableRangeCollection<VpnMapServerViewModel>)GetValue(ServersProperty);
        set => SetValue(ServersProperty, value);
    }

    public static readonly DependencyProperty MapProperty = DependencyProperty.Register(
        nameof(Map),
        typeof(MapVisual),
        typeof(ZoomAndPanControl),
        new PropertyMetadata(null));

    public MapVisual Map
    {
        get => (MapVisual)GetValue(MapProperty);
        set => SetValue(MapProperty, value);
    }

    public static readonly DependencyProperty ConnectingVpnMapItemProperty = DependencyProperty.Register(
        nameof(ConnectingVpnMapItem),
        typeof(VpnMapServerViewModel),
        typeof(ZoomAndPanControl),
        new PropertyMetadata(null, OnConnectingItemChanged));

    public VpnMapServerViewModel? ConnectingVpnMapItem
    {
        get => (VpnMapServerViewModel?)GetValue(ConnectingVpnMapItemProperty);
        set => SetValue(ConnectingVpnMapItemProperty, value);
    }

    /// <summary>
    /// A new item centres the view on its Offset with the slower animation, and setting null leaves
    /// the view as it is. Before the template is applied MoveToPoint does nothing, and the first
    /// Loaded positions on the item instead.
    /// </summary>
    private static void OnConnectingItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is VpnMapServerViewModel vm)
        {
            ((ZoomAndPanControl)d).MoveToPoint(vm.Offset, true);
        }
    }

    #endregion
    #region Overrides

    /// <summary>
    /// A template can be applied more than once, so handlers on the old parts and on this control
    /// are removed before new ones are attached; otherwise each event would be handled twice.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (_container != null)
        {
            _container.MouseDown -= OnContainerMouseDown;
            _container.MouseMove -= OnContainerMouseMove;
            _container.MouseUp -= OnContainerMouseUp;
            _container.LostMouseCapture -= OnContainerLostMouseCapture;

            SizeChanged -= OnContainerSizeChanged;
            Loaded -= OnZoomAndPanControlLoaded;
            Unloaded -= OnZoomAndPanControlUnloaded;
        }

        _container = (Grid)GetTemplateChild(PartContainerName);
        _mapSurface = (TiledMapSurface)GetTemplateChild(PartMapSurfaceName);
        _scaleTransform = (ScaleTransform)GetTemplateChild(PartScaleTransformName);
        _translateTransform = (TranslateTransform)GetTemplateChild(PartTranslateTransformName);
        // Passes the same transform instances that Scale and Transform change.
        _mapSurface.BindTransforms(_scaleTransform, _translateTransform);

        _container.MouseDown += OnContainerMouseDown;
        _container.MouseMove += OnContainerMouseMove;
        _container.MouseUp += OnContainerMouseUp;
        _container.LostMouseCapture += OnContainerLostMouseCapture;

        SizeChanged += OnContainerSizeChanged;
        Loaded += OnZoomAndPanControlLoaded;
        Unloaded += OnZoomAndPanControlUnloaded;
    }

    #endregion

    public void ZoomInCentered()
    {
        ZoomCentered(1);
    }

    public void ZoomOutCentered()
    {
        ZoomCentered(-1);
    }

    /// <summary>
    /// A positive delta zooms in by ZoomFactor, and zero or a negative delta zooms out. The map
    /// point under the viewport centre stays there: the code takes that point's fraction of the
    /// scaled map width from the left edge and places the same fraction at the centre at the new
    /// zoom. Example: width 800, MapWidth 1000, scale 1, translate -100 gives fraction 0.5; at 1.2
    /// the new translate is -1200*0.5+400 = -200, and 600 units into the map lands at 400 again.
    /// </summary>
    public void ZoomCentered(double delta)
    {
        double zoomFactor = delta > 0 ? ZoomFactor : (1 / ZoomFactor);

        double newZoomRatio = double.Clamp(ScaleXCurrent * zoomFactor, MinZoomRatio, MaxZoomRatio);
        // The translate is kept at or below zero, so translate minus half the width is negative
        // and Abs only flips its sign.
        double widthPercentFromCenter = Math.Abs((TranslateXCurrent - (ActualWidth / 2)) / (MapWidth * ScaleXCurrent));
        double heightPercentFromCenter = Math.Abs((TranslateYCurrent - (ActualHeight / 2)) / (MapHeight * ScaleXCurrent));
        double translateXWithTargetXZoom = -MapWidth * newZoomRatio * widthPercentFromCenter + (ActualWidth / 2);
        double translateYWithTargetYZoom = -MapHeight * newZoomRatio * heightPercentFromCenter + (ActualHeight / 2);

        // Update the binding first (a no-op) so a binding-driven zoom change cannot
        // re-enter ZoomAndPanControl.Scale from within the same operation.
        _useAnimationOnSetZoomRatio = true;
        try
        {
            _suppressZoomRatioChanged = true;
            SetCurrentValue(ZoomRatioProperty, newZoomRatio);
        }
        finally
        {
            _suppressZoomRatioChanged = false;
        }

        // ZoomRatio already holds the new value here, so MoveToInternal clamps against the zoom
        // being animated to, and both animations run together for the same duration.
        Scale(newZoomRatio, newZoomRatio, true);
        MoveToInternal(translateXWithTargetXZoom, translateYWithTargetYZoom, true);
    }

    #region Events

    /// <summary>
    /// The _hwndSource guard keeps a repeated Loaded from adding a second hook. Touchpad handlers
    /// are attached only when the listener reports itself active; otherwise wheel messages are
    /// handled the mouse way in OnWindowMessage.
    /// </summary>
    private void OnZoomAndPanControlLoaded(object sender, RoutedEventArgs e)
    {
        if (_hwndSource == null &&
            PresentationSource.FromVisual(this) is HwndSource hwndSource)
        {
            _hwndSource = hwndSource;
            _hwndSource.AddHook(OnWindowMessage);
            _touchpad = new TouchpadGestureListener(hwndSource);
            if (_touchpad.IsActive)
            {
                _touchpad.Pan += OnTouchpadPan;
                _touchpad.Pinch += OnTouchpadPinch;
            }
        }

        // Applies the stored ZoomRatio at once and then positions the view at a fixed starting
        // offset; with a connecting item it jumps to its own starting offset and then animates to
        // the item.
        if (_isFirstLoaded)
        {
            Scale(ZoomRatio, ZoomRatio, false);

            if (ConnectingVpnMapItem == null)
            {
                var offset = new Point(-1860, -1080);
                MoveToPoint(ZoomRatio, offset, false);
            }
            else
            {
                MoveToPoint(ZoomRatio, new Point(-1920, -1080), false);
                MoveToPoint(ConnectingVpnMapItem.Offset, true);
            }

            _isFirstLoaded = false;
        }
    }
    /// <summary>
    /// Centres the viewport on the specified <see cref="VpnMapServerViewModel.Offset"/>
    /// </summary>
    /// <param name="point">The offset relative to the map before zoom</param>
    private void MoveToPoint(Point point, bool useAnimation)
    {
        // Does nothing until the template is applied.
        if (_scaleTransform != null)
        {
            // Re-applies the current ZoomRatio with the same duration as the pan, so a pending
            // zoom animation and the move end together. The point is negated because a map
            // position p is shown by translating by -p.
            Scale(ZoomRatio, ZoomRatio, useAnimation, MoveToPointAnimationDuration);
            MoveToPoint(ZoomRatio, new Point(-point.X, -point.Y), useAnimation, MoveToPointAnimationDuration);
        }
    }

    /// <summary>
    /// Left button only. Running animations are frozen first so the drag starts from what is on
    /// screen, and dragging begins only if mouse capture succeeds, so moves outside the control are
    /// still tracked.
    /// </summary>
    private void OnContainerMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsPrimaryButton(e)) return;
        CancelAnimations();
        _lastMousePosition = e.GetPosition(this);
        _isDragging = _container!.CaptureMouse();

        if (_isDragging)
        {
            _container.Cursor = Cursors.SizeAll;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Reading ScaleX or X during an animation returns the animated value, and writing it back
    /// without animation removes the animation and keeps that value as the base. Resetting the
    /// count first lets tile fetching resume.
    /// </summary>
    private void CancelAnimations()
    {
        _activeScaleAnimationsCount = 0;
        UpdateTileFetchSuspension();
        Scale(ScaleXCurrent, ScaleYCurrent, false);
        Transform(TranslateXCurrent, TranslateYCurrent, false);
    }

    /// <summary>
    /// Keeps the tile surface idle while a scale animation is running, so tiles loaded for the
    /// intermediate zoom levels never get cached or painted.
    /// </summary>
    private void UpdateTileFetchSuspension()
    {
        if (_mapSurface == null)
        {
            return;
        }

        // The surface is written only when the state flips, and on resume it is invalidated so it
        // repaints with tiles for the final zoom.
        var shouldSuspend = _activeScaleAnimationsCount > 0;
        if (_mapSurface.SuspendTileFetch == shouldSuspend)
        {
            return;
        }

        _mapSurface.SuspendTileFetch = shouldSuspend;
        if (!shouldSuspend)
        {
            _mapSurface.InvalidateVisual();
        }
    }

    private void OnContainerMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging)
            return;
        var position = e.GetPosition(this);

        // While a scale animation runs the pointer position is still tracked but not applied, so
        // the first move after the animation does not jump by the distance gathered meanwhile.
        if (_activeScaleAnimationsCount > 0)
        {
            _lastMousePosition = position;
            return;
        }

        var delta = position - _lastMousePosition;
        _lastMousePosition = position;

        var translateXWithDelta = TranslateXCurrent + delta.X;
        var translateYWithDelta = TranslateYCurrent + delta.Y;
        MoveToInternal(translateXWithDelta, translateYWithDelta, false);
        e.Handled = true;
    }

    private void OnContainerMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsPrimaryButton(e)) return;

        if (_isDragging)
        {
            _isDragging = false;
            _container!.Cursor = null;
            _container.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Also ends the drag when capture is taken away by something else, so the cursor and drag
    /// state are not left stuck.
    /// </summary>
    private void OnContainerLostMouseCapture(object sender, MouseEventArgs e)
    {
        _isDragging = false;
        _container!.Cursor = null;
        _container.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Disposes the touchpad listener and removes the hook; clearing _hwndSource lets the next
    /// Loaded install them again, while first-load positioning does not repeat.
    /// </summary>
    private void OnZoomAndPanControlUnloaded(object sender, RoutedEventArgs e)
    {
        if (_touchpad != null)
        {
            _touchpad.Pan -= OnTouchpadPan;
            _touchpad.Pinch -= OnTouchpadPinch;
            _touchpad.Dispose();
            _touchpad = null;
        }

        _hwndSource?.RemoveHook(OnWindowMessage);
        _hwndSource = null;
    }

    #endregion

    // WM_MOUSEWHEEL / WM_MOUSEHWHEEL reach the control through the parent window's WndProc chain.
    private nint OnWindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Any other message passes through with handled left false.
        if (msg != WmMouseWheel && msg != WmMouseHWheel)
        {
            return IntPtr.Zero;
        }

        // The high word of wParam holds the signed wheel delta and the low word holds key flags.
        // Example: wParam 0xFF880008 gives keys with MkControl set and delta (short)0xFF88 = -120.
        var unchecked64 = wParam.ToInt64() & 0xFFFFFFFF;
        var keys = (int)unchecked64;
        var delta = (short)((keys >> 16) & 0xFFFF);
        var isCtrlPress = (keys & MkControl) != 0;

        // Only react while the cursor is over this control; Mouse.GetPosition resolves the point
        // relative to this element with no capture needed.
        if (!TryGetCursorOverMap(out var cursorPosition))
        {
            // Outside the control the message is left unhandled for other windows and controls.
            return IntPtr.Zero;
        }

        // A precision touchpad also delivers discrete +/-120 notches via this message (it advertises
        // virtual scroll detents); panning on those would fight the native pinch/pan handling.
        if (_touchpad is { IsActive: true })
        {
            // With an active listener only plain vertical wheel notches zoom here; horizontal,
            // Ctrl and smooth deltas are swallowed because the listener raises pan and pinch for
            // them.
            if (msg == WmMouseWheel && !isCtrlPress && IsMouseWheelDelta(delta))
            {
                ZoomAtCursor(delta > 0, cursorPosition);
            }

            // Marking the message handled stops the window's own wheel processing from also
            // scrolling.
            handled = true;
            return IntPtr.Zero;
        }

        if (msg == WmMouseHWheel)
        {
            // Horizontal wheel/trackpad: positive delta means scrolling right, which reveals content
            // to the right, so the map moves left.
            PanBy(-delta * TouchpadPanSpeed, 0);
        }
        else if (isCtrlPress || IsMouseWheelDelta(delta))
        {
            // A discrete mouse wheel reports fixed +/-120 notches; convert it to a single proportional
            // zoom step. A trackpad reports arbitrary smooth deltas, which fall through and pan.
            ZoomAtCursor(delta > 0, cursorPosition);
        }
        else
        {
            // Vertical wheel/trackpad: positive delta means scrolling away from the user, which
            // reveals content below, so the map moves up.
            PanBy(0, delta * TouchpadPanSpeed);
        }

        // Every branch above consumes the message once the cursor is over the map.
        handled = true;
        return IntPtr.Zero;
    }

    /// <summary>
    /// True for whole notches such as 120 or -240; false for 0 and for smooth deltas such as 36.
    /// </summary>
    private static bool IsMouseWheelDelta(short delta)
    {
        return delta != 0 && delta % WheelDelta == 0;
    }

    // Forwarded by TouchpadGestureListener for genuine trackpad events only.
    private void OnTouchpadPan(Vector delta)
    {
        if (!TryGetCursorOverMap(out _))
        {
            return;
        }

        PanBy(delta.X * RawTouchpadPanSpeed, delta.Y * RawTouchpadPanSpeed);
    }

    // Zooms at the map centre rather than the cursor: pinch reports no position.
    private void OnTouchpadPinch(double ratio)
    {
        if (!TryGetCursorOverMap(out _))
        {
            return;
        }

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Pinch updates arrive continuously, so the scale is applied without animation to track
        // the fingers directly.
        var newZoomRatio = double.Clamp(ScaleXCurrent * ratio, MinZoomRatio, MaxZoomRatio);
        ZoomToRatioAt(newZoomRatio, center, false);
    }

    /// <summary>
    /// Inclusive bounds relative to this control; no mouse capture is needed for the position.
    /// </summary>
    private bool TryGetCursorOverMap(out Point position)
    {
        position = Mouse.GetPosition(this);
        return position.X >= 0 && position.Y >= 0 && position.X <= ActualWidth && position.Y <= ActualHeight;
    }

    /// <summary>
    /// Skips work before the template is applied and for zero movement, so ViewChanged is not
    /// raised for nothing.
    /// </summary>
    private void PanBy(double dx, double dy)
    {
        if (_translateTransform == null || (dx == 0 && dy == 0))
        {
            return;
        }

        MoveToInternal(TranslateXCurrent + dx, TranslateYCurrent + dy, false);
    }

    /// <summary>
    /// One step from the on-screen scale; at a limit the clamped ratio equals the current scale and
    /// ZoomToRatioAt returns without change.
    /// </summary>
    private void ZoomAtCursor(bool isZoomIn, Point positionOnContainer)
    {
        var newZoomRatio = isZoomIn ? PeekZoomInRatio() : PeekZoomOutRatio();
        newZoomRatio = double.Clamp(newZoomRatio, MinZoomRatio, MaxZoomRatio);
        ZoomToRatioAt(newZoomRatio, positionOnContainer, true);
    }

    /// <summary>
    /// Keeps the map point under the given position fixed while zooming. Example: translate -100,
    /// scale 1, MapWidth 1000, cursor x 300: the point is 400 into the content, fraction 0.4; at
    /// 1.2 the content grows by 200, 200*0.4 = 80, so the new translate is -180, and 400*1.2-180 =
    /// 300.
    /// </summary>
    private void ZoomToRatioAt(double newZoomRatio, Point positionOnContainer, bool useAnimation)
    {
        // Returns before the map has a size, before the container is laid out, or when the scale
        // would not change.
        if (MapWidth <= 0 || MapHeight <= 0 || _container is not { ActualWidth: > 0, ActualHeight: > 0 }
            || newZoomRatio == ScaleXCurrent)
        {
            return;
        }

        var contentRect = new Rect(
            new Point(TranslateXCurrent, TranslateYCurrent),
            new Size(MapWidth * ScaleXCurrent, MapHeight * ScaleXCurrent));

        // Positions over no map content are ignored.
        if (!contentRect.Contains(positionOnContainer))
        {
            return;
        }

        var isZoomIn = newZoomRatio > ScaleXCurrent;
        var positionOnContent = positionOnContainer - contentRect.TopLeft;
        var ratioWidthOnContent = positionOnContent.X / contentRect.Width;
        var ratioHeightOnContent = positionOnContent.Y / contentRect.Height;
        // The difference is taken as an absolute value and its sign is chosen by isZoomIn, which
        // gives the same result as a signed difference.
        var contentWidthZoomDifference = Math.Abs(MapWidth * newZoomRatio - contentRect.Width);
        var contentHeightZoomDifference = Math.Abs(MapHeight * newZoomRatio - contentRect.Height);
        var translateXZoomDifference = contentWidthZoomDifference * ratioWidthOnContent;
        var translateYZoomDifference = contentHeightZoomDifference * ratioHeightOnContent;
        var translateXWithTargetXZoom = TranslateXCurrent + (isZoomIn ? -translateXZoomDifference : translateXZoomDifference);
        var translateYWithTargetYZoom = TranslateYCurrent + (isZoomIn ? -translateYZoomDifference : translateYZoomDifference);

        // Update the binding first (a no-op) so a binding-driven zoom change cannot
        // re-enter ZoomAndPanControl.Scale from within the same operation.
        _useAnimationOnSetZoomRatio = true;
        try
        {
            _suppressZoomRatioChanged = true;
            SetCurrentValue(ZoomRatioProperty, newZoomRatio);
        }
        finally
        {
            _suppressZoomRatioChanged = false;
        }

        Scale(newZoomRatio, newZoomRatio, useAnimation);
        MoveToInternal(translateXWithTargetXZoom, translateYWithTargetYZoom, useAnimation);
    }

    /// <summary>
    /// The first layout, with a zero previous size, is left to the Loaded positioning. Afterwards
    /// the view centre is kept by shifting half the size change, unless that would pull the right
    /// or bottom map edge inside, in which case the edge is pinned. Example: width 800 to 600 with
    /// translate -100 gives -200, keeping map point 500 at the centre.
    /// </summary>
    private void OnContainerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.PreviousSize.Width == 0 || e.PreviousSize.Height == 0)
        {
            return;
        }

        var actualWidthZoomed = GetSizeWithActualZoom(MapWidth);
        var actualHeightZoomed = GetSizeWithActualZoom(MapHeight);

        var translateX = TranslateXCurrent - e.NewSize.Width < -actualWidthZoomed
            ? -actualWidthZoomed + e.NewSize.Width
            : TranslateXCurrent - (e.PreviousSize.Width - e.NewSize.Width) / 2;

        var translateY = TranslateYCurrent - e.NewSize.Height < -actualHeightZoomed
            ? -actualHeightZoomed + e.NewSize.Height
            : TranslateYCurrent - (e.PreviousSize.Height - e.NewSize.Height) / 2;

        MoveToInternal(translateX, translateY, false);
    }

    #region Control helpers

    private static bool IsPrimaryButton(MouseButtonEventArgs e)
    {
        return e.ChangedButton == MouseButton.Left;
    }

    /// <summary>
    /// zoomPoint is a negated map position at zoom 1; it is scaled and shifted by half the viewport
    /// so that position lands at the centre. Example: (-500,-300), zoom 2, viewport 800x600 gives
    /// (-600,-300). Right and bottom overshoot is pinned here, and the top-left limit is applied by
    /// MoveToInternal.
    /// </summary>
    private void MoveToPoint(double zoomRatio, Point zoomPoint, bool useAnimation, TimeSpan? animationDurationOverride = null)
    {
        var actualWidthZoomed = GetSizeWithTargetZoom(MapWidth);
        var actualHeightZoomed = GetSizeWithTargetZoom(MapHeight);

        zoomPoint.X *= zoomRatio;
        zoomPoint.Y *= zoomRatio;

        var translateX = zoomPoint.X + (ActualWidth / 2) < -actualWidthZoomed
                ? -actualWidthZoomed + ActualWidth
                : zoomPoint.X + (ActualWidth / 2);

        var translateY = zoomPoint.Y + (ActualHeight / 2) < -actualHeightZoomed
                ? -actualHeightZoomed + ActualHeight
                : zoomPoint.Y + (ActualHeight / 2);

        MoveToInternal(translateX, translateY, useAnimation, animationDurationOverride);
    }

    /// <summary>
    /// Uses the scale on screen, which during an animation is an intermediate value.
    /// </summary>
    private double GetSizeWithActualZoom(double size)
    {
        return size * ScaleXCurrent;
    }

    /// <summary>
    /// Uses ZoomRatio, which already holds the end value while a zoom animates.
    /// </summary>
    private double GetSizeWithTargetZoom(double size)
    {
        return size * ZoomRatio;
    }

    /// <summary>
    /// These accessors rely on OnApplyTemplate having resolved the parts and throw before then.
    /// </summary>
    private double TranslateXCurrent => _translateTransform!.X;
    private double TranslateYCurrent => _translateTransform!.Y;
    private double ScaleXCurrent => _scaleTransform!.ScaleX;
    private double ScaleYCurrent => _scaleTransform!.ScaleY;
    private double MapWidth => _mapSurface!.ContentWidth;
    private double MapHeight => _mapSurface!.ContentHeight;

    /// <summary>
    /// The immediate path removes running animations first, because an active animation overrides a
    /// local value and the new scale would not show. ZoomRatio is then updated under suppression so
    /// it reflects the target without starting another Scale.
    /// </summary>
    private void Scale(double scaleXTo, double scaleYTo, bool useAnimation, TimeSpan? animationDurationOverride = null)
    {
        if (useAnimation)
        {
            AnimateProperty(_scaleTransform, ScaleTransform.ScaleXProperty, scaleXTo, animationDurationOverride);
            AnimateProperty(_scaleTransform, ScaleTransform.ScaleYProperty, scaleYTo, animationDurationOverride);
        }
        else
        {
            _scaleTransform!.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _scaleTransform.ScaleX = scaleXTo;
            _scaleTransform.ScaleY = scaleYTo;
            _activeScaleAnimationsCount = 0;
            UpdateTileFetchSuspension();
        }

        try
        {
            _suppressZoomRatioChanged = true;
            SetCurrentValue(ZoomRatioProperty, scaleXTo);
        }
        finally
        {
            _suppressZoomRatioChanged = false;
        }

        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Same pattern as Scale for the offset, without touching ZoomRatio.
    /// </summary>
    private void Transform(double x, double y, bool useAnimation, TimeSpan? animationDurationOverride = null)
    {
        if (useAnimation)
        {
            AnimateProperty(_translateTransform, TranslateTransform.XProperty, x, animationDurationOverride);
            AnimateProperty(_translateTransform, TranslateTransform.YProperty, y, animationDurationOverride);
        }
        else
        {
            _translateTransform!.BeginAnimation(TranslateTransform.XProperty, null);
            _translateTransform.BeginAnimation(TranslateTransform.YProperty, null);
            _translateTransform.X = x;
            _translateTransform.Y = y;
        }
        
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Compose hands off from the running animation's current value, so repeated calls continue
    /// smoothly. Only ScaleX animations are counted, giving one count per zoom although ScaleY
    /// animates too; the count drops when each one completes.
    /// </summary>
    private void AnimateProperty(
        Transform? transform,
        DependencyProperty property,
        double targetValue,
        TimeSpan? animationDurationOverride = null)
    {
        if (transform == null || property == null)
        {
            return;
        }

        DoubleAnimation animation = new(targetValue, animationDurationOverride ?? DefaultAnimationDuration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
        };

        if (property.Name == ScaleTransform.ScaleXProperty.Name)
        {
            _activeScaleAnimationsCount++;
            UpdateTileFetchSuspension();
            animation.Completed += (s, e) =>
            {
                _activeScaleAnimationsCount--;
                UpdateTileFetchSuspension();
            };
        }

        transform.BeginAnimation(property, animation, HandoffBehavior.Compose);
    }

    /// <summary>
    /// Goes through ZoomRatio coercion and OnZoomRatioChanged, so only the scale changes. The flag
    /// stays set for later external ZoomRatio changes.
    /// </summary>
    private void ZoomTo(double ratio, bool useAnimation = true)
    {
        _useAnimationOnSetZoomRatio = useAnimation;
        SetCurrentValue(ZoomRatioProperty, ratio);
    }

    /// <summary>
    /// NaN and infinity keep the current offset. Offsets are capped at zero so the left and top map
    /// edges do not move inside, then raised so the right and bottom edges do not either, measured
    /// at the target zoom. Example: MapWidth 1000, zoom 1, width 800 allows -200 to 0, so -500
    /// becomes -200 and 50 becomes 0. For a map narrower than the viewport the second rule wins and
    /// the offset becomes positive.
    /// </summary>
    private void MoveToInternal(double offsetX, double offsetY, bool useAnimation, TimeSpan? animationDurationOverride = null)
    {
        if (double.IsNaN(offsetX) || double.IsInfinity(offsetX))
        {
            offsetX = TranslateXCurrent;
        }
        else
        {
            offsetX = Math.Min(offsetX, 0);
        }

        if (double.IsNaN(offsetY) || double.IsInfinity(offsetY))
        {
            offsetY = TranslateYCurrent;
        }
        else
        {
            offsetY = Math.Min(offsetY, 0);
        }

        offsetX = offsetX - ActualWidth >= -GetSizeWithTargetZoom(MapWidth) ? offsetX : -GetSizeWithTargetZoom(MapWidth) + ActualWidth;
        offsetY = offsetY - ActualHeight >= -GetSizeWithTargetZoom(MapHeight) ? offsetY : -GetSizeWithTargetZoom(MapHeight) + ActualHeight;

        Transform(offsetX, offsetY, useAnimation, animationDurationOverride);
    }

    /// <summary>
    /// Steps from the scale on screen, so a notch during an animation builds on the intermediate
    /// value rather than the target.
    /// </summary>
    private double PeekZoomInRatio()
    {
        return ScaleXCurrent * ZoomFactor;
    }

    private double PeekZoomOutRatio()
    {
        return ScaleXCurrent / ZoomFactor;
    }

    #endregion
}
