
/*
 * Exposes the current MapVisual through a single read-only property.
 */
namespace TordaRen.App.Core.Map;

public interface IMapVisualProvider
{
    MapVisual Current { get; }
}
