/*
 * Block filter with no conditions and weight 1, so it matches every connection at its layer.
 */
namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal sealed class BlockLayerFilter(Guid key, Guid layerKey, DisplayData displayData) : Filter(key, layerKey, displayData, FilterAction.Block, FilterFlags.None, 1)
{
    public override FilterCondition[] GetConditions() => [];
}
