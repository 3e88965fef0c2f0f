/*
 * Exposes the current map visual through one read-only property.
 */
using TordaRen.App.Core.Map;

namespace TordaRen.App.Interfaces;

public interface IMapVisualProvider
{
    MapVisual Current { get; }
}
