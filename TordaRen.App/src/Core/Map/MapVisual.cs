/*
 * Holds the vector map drawing with its size, and rasterises a frozen overview bitmap of the whole
 * map once, during construction.
 */
using TordaRen.Common.Enums;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TordaRen.App.Core.Map;

public sealed class MapVisual
{
    private const double OverviewMaxPixels = 4000;

    public MapVisual(Size size, DrawingGroup drawing)
    {
        Size = size;
        Drawing = drawing;
        Overview = RenderOverview();
    }

    public Size Size { get; }

    public DrawingGroup Drawing { get; }

    public RenderTargetBitmap Overview { get; }

    private RenderTargetBitmap RenderOverview()
    {
        // Scales the longer side up or down to OverviewMaxPixels: a 2000 by 1000 map gets scale 2
        // and a 4000 by 2000 bitmap, and each side is clamped to at least one pixel.
        var scale = OverviewMaxPixels / Math.Max(Size.Width, Size.Height);
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(Size.Width * scale));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(Size.Height * scale));

        var visual = new DrawingVisual();

        using (var context = visual.RenderOpen())
        {
            context.PushTransform(new ScaleTransform(scale, scale));
            context.DrawDrawing(Drawing);
            context.Pop();
        }

        return Rendering.MapBitmapRenderer.RenderFrozen(visual, pixelWidth, pixelHeight);
    }
}
