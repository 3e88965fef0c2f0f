using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace TordaRen.App.Core.Map.Parsing;

/// <summary>
/// The world map shipped as Resources/Map/world.svg: the size of its view box and the path data of
/// its land shapes. Reading it needs no UI thread; CreateVisual builds frozen drawings on the
/// calling thread.
/// </summary>
public sealed class SvgMapResource
{
    private const string ResourceName = "TordaRen.App.Resources.Map.world.svg";

    /// <summary>
    /// The view box the map's shapes and the server markers are laid out in; ZoomAndPanControl starts
    /// at its middle, (1920, 1080).
    /// </summary>
    public static Size MapSize { get; } = new(3840, 2160);

    private readonly IReadOnlyList<string> _landPaths;

    private SvgMapResource(IReadOnlyList<string> landPaths) => _landPaths = landPaths;

    /// <summary>
    /// Null when the resource is missing or holds no shapes.
    /// </summary>
    public static SvgMapResource? LoadTemplate()
    {
        using var stream = typeof(SvgMapResource).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
            return null;

        var svg = XDocument.Load(stream);
        var paths = svg.Descendants()
            .Where(e => e.Name.LocalName == "path")
            .Select(e => (string?)e.Attribute("d"))
            .OfType<string>()
            .ToList();

        return paths.Count == 0 ? null : new SvgMapResource(paths);
    }

    public MapVisual CreateVisual(Color continent, Color water)
    {
        var landBrush = new SolidColorBrush(continent);
        var waterBrush = new SolidColorBrush(water);
        landBrush.Freeze();
        waterBrush.Freeze();

        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(waterBrush, null, new RectangleGeometry(new Rect(MapSize))));
        foreach (var path in _landPaths)
        {
            var geometry = Geometry.Parse(path);
            geometry.Freeze();
            drawing.Children.Add(new GeometryDrawing(landBrush, null, geometry));
        }

        drawing.Freeze();
        return new MapVisual(MapSize, drawing);
    }
}
