/*
 * Permits one executable at fixed weight 4, with the action right cleared and indexed matching.
 */
namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal sealed class PermitAppFilter(Guid key, Guid layerKey, DisplayData displayData, string path) : AppFilter(key, layerKey, displayData, FilterAction.Permit, FilterFlags.ClearActionRight | FilterFlags.Indexed, 4, path)
{
}
