using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TordaRen.App.Core.Map;
using TordaRen.App.Core.Map.Rendering;

namespace TordaRen.App.Controls.Map;

/// <summary>
/// Draws the map in content coordinates under ZoomAndPanControl's scale and translate transforms:
/// the whole-world overview first, then, when zoomed in past it, square tiles rendered off the UI
/// thread at the current zoom for the part of the map in view.
/// </summary>
public sealed class TiledMapSurface : FrameworkElement
{
    private const double TileContentSize = 256;

    public static readonly DependencyProperty MapProperty = DependencyProperty.Register(
        nameof(Map), typeof(MapVisual), typeof(TiledMapSurface),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender, OnMapChanged));

    private readonly Dictionary<(int X, int Y), RenderTargetBitmap?> _tiles = [];
    private IReadOnlyList<MapShape> _shapes = [];
    private double _tilesScale;
    private ScaleTransform? _scaleTransform;
    private TranslateTransform? _translateTransform;

    public MapVisual? Map
    {
        get => (MapVisual?)GetValue(MapProperty);
        set => SetValue(MapProperty, value);
    }

    public double ContentWidth => Map?.Size.Width ?? 0;

    public double ContentHeight => Map?.Size.Height ?? 0;

    /// <summary>
    /// While set, no tile is requested; the overview and the tiles already made are still drawn.
    /// </summary>
    public bool SuspendTileFetch { get; set; }

    public void BindTransforms(ScaleTransform scaleTransform, TranslateTransform translateTransform)
    {
        _scaleTransform = scaleTransform;
        _translateTransform = translateTransform;
        _scaleTransform.Changed += (_, _) => InvalidateVisual();
        _translateTransform.Changed += (_, _) => InvalidateVisual();
    }

    private static void OnMapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var surface = (TiledMapSurface)d;
        surface._tiles.Clear();
        surface._shapes = e.NewValue is MapVisual map
            ? map.Drawing.Children.Select(drawing => new MapShape(drawing, drawing.Bounds)).ToList()
            : [];
    }

    protected override Size MeasureOverride(Size availableSize) => new(ContentWidth, ContentHeight);

    protected override void OnRender(DrawingContext drawingContext)
    {
        var map = Map;
        if (map is null)
            return;

        drawingContext.DrawImage(map.Overview, new Rect(map.Size));

        var scale = _scaleTransform?.ScaleX ?? 1;
        var overviewScale = map.Overview.PixelWidth / map.Size.Width;
        if (scale <= overviewScale)
            return;

        if (scale != _tilesScale)
        {
            // Tiles of another zoom are dropped; only the current zoom's are kept.
            _tiles.Clear();
            _tilesScale = scale;
        }

        var visible = VisibleContent(scale);
        var tileCount = (int)Math.Ceiling(Math.Max(map.Size.Width, map.Size.Height) / TileContentSize);
        var firstX = Math.Max(0, (int)(visible.Left / TileContentSize));
        var firstY = Math.Max(0, (int)(visible.Top / TileContentSize));
        var lastX = Math.Min(tileCount - 1, (int)(visible.Right / TileContentSize));
        var lastY = Math.Min(tileCount - 1, (int)(visible.Bottom / TileContentSize));

        for (var x = firstX; x <= lastX; x++)
        for (var y = firstY; y <= lastY; y++)
        {
            var rect = new Rect(x * TileContentSize, y * TileContentSize, TileContentSize, TileContentSize);
            if (_tiles.TryGetValue((x, y), out var tile))
            {
                if (tile is not null)
                    drawingContext.DrawImage(tile, rect);
            }
            else if (!SuspendTileFetch)
            {
                FetchTile(x, y, scale);
            }
        }
    }

    private void FetchTile(int x, int y, double scale)
    {
        // Marked as pending, so a repaint before the tile is ready doesn't ask for it again.
        _tiles[(x, y)] = null;
        var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;

        MapTileRenderer.RenderAsync(_shapes, x, y, TileContentSize, scale, dpiScale).ContinueWith(task =>
            Dispatcher.BeginInvoke(() =>
            {
                // A tile made for another zoom, or for a map since replaced, is dropped.
                if (_tilesScale != scale || !_tiles.ContainsKey((x, y)) || task.Result is null)
                    return;

                _tiles[(x, y)] = task.Result;
                InvalidateVisual();
            }), TaskScheduler.Default);
    }

    /// <summary>
    /// The part of the map, in content coordinates, that the ZoomAndPanControl around it shows.
    /// </summary>
    private Rect VisibleContent(double scale)
    {
        DependencyObject? ancestor = this;
        while (ancestor is not null and not ZoomAndPanControl)
            ancestor = VisualTreeHelper.GetParent(ancestor);
        var viewport = ancestor is ZoomAndPanControl control
            ? new Size(control.ActualWidth, control.ActualHeight)
            : new Size(ActualWidth, ActualHeight);
        var offsetX = _translateTransform?.X ?? 0;
        var offsetY = _translateTransform?.Y ?? 0;

        return new Rect(-offsetX / scale, -offsetY / scale, viewport.Width / scale, viewport.Height / scale);
    }
}
