using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TordaRen.App.Core.Map.Rendering;

/// <summary>
///     A drawing of the map together with its precomputed bounds, so tiles can skip the
///     shapes that do not reach them.
/// </summary>
internal readonly record struct MapShape(Drawing Drawing, Rect Bounds);

/// <summary>
///     Rasterises one square tile of the map on a background thread. Only the shapes whose
///     bounds intersect the tile are drawn; a failed render yields null.
/// </summary>
internal static class MapTileRenderer
{
    /// <summary>
    /// Runs on the thread pool; any exception thrown while rasterising becomes a null result rather
    /// than a faulted task.
    /// </summary>
    public static Task<RenderTargetBitmap?> RenderAsync(
        IReadOnlyList<MapShape> shapes, int tileX, int tileY,
        double tileContentSize, double renderScale, double dpiScale)
    {
        return Task.Run(() =>
        {
            try
            {
                return Rasterize(shapes, tileX, tileY, tileContentSize, renderScale, dpiScale);
            }
            catch
            {
                return null;
            }
        });
    }

    private static RenderTargetBitmap Rasterize(IReadOnlyList<MapShape> shapes, int tileX, int tileY, double tileContentSize, double renderScale, double dpiScale)
    {
        var contentLeft = tileX * tileContentSize;
        var contentTop = tileY * tileContentSize;
        var contentBounds = new Rect(contentLeft, contentTop, tileContentSize, tileContentSize);
        // For example, a 256-unit tile at renderScale 2 and dpiScale 1.5 is 768 pixels; Ceiling
        // avoids losing the last partial pixel.
        var pixelSize = Math.Max(1, (int)Math.Ceiling(tileContentSize * renderScale * dpiScale));

        var visual = new DrawingVisual();

        using (var context = visual.RenderOpen())
        {
            // Scales the content and moves the tile's top-left corner (contentLeft, contentTop) to
            // the origin.
            var translate = new Matrix(renderScale, 0, 0, renderScale, -renderScale * contentLeft, -renderScale * contentTop);
            context.PushTransform(new MatrixTransform(translate));
            // The clip is pushed after the transform, so it is in content coordinates; it keeps
            // shapes from spilling past the tile edge.
            context.PushClip(new RectangleGeometry(contentBounds));

            foreach (var (drawing, bounds) in shapes)
            {
                // Shapes whose bounds miss the tile would be clipped away anyway, so they are
                // skipped.
                if (bounds.IntersectsWith(contentBounds))
                {
                    context.DrawDrawing(drawing);
                }
            }

            // Pops the clip first, then the transform, in reverse push order.
            context.Pop();
            context.Pop();
        }

        return MapBitmapRenderer.RenderFrozen(visual, pixelSize, pixelSize, dpiScale);
    }
}
