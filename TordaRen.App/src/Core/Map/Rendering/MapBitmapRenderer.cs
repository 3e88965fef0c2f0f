using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TordaRen.App.Core.Map.Rendering;

internal static class MapBitmapRenderer
{
    private const double DipsPerInch = 96;

    /// <summary>
    ///     Renders a visual into a frozen BGRA bitmap. Both the world overview and individual
    ///     map tiles share this path; the only difference is the pixel dimensions and what the
    ///     visual contains.
    /// </summary>
    public static RenderTargetBitmap RenderFrozen(Visual visual, int pixelWidth, int pixelHeight, double dpiScale = 1)
    {
        // For example, dpiScale 1.5 gives 144 DPI, so each pixel covers fewer device-independent
        // units.
        var dpi = DipsPerInch * dpiScale;

        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing lets other threads use the bitmap.
        bitmap.Freeze();

        return bitmap;
    }
}
