/*
 * Blocks one executable with indexed matching at a weight the caller chooses.
 */
namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal sealed class BlockAppFilter(Guid key, Guid layerKey, DisplayData displayData, string path, byte weight) : AppFilter(key, layerKey, displayData, FilterAction.Block, FilterFlags.Indexed, weight, path)
{
}
