/*
 * Terminating-callout filter with no conditions, so every connection at its layer goes to the
 * callout named by CalloutKey.
 */
namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal sealed class OutboundTransportFilter(Guid key, Guid layerKey, DisplayData displayData, Guid calloutKey, byte weight) : Filter(key, layerKey, displayData, FilterAction.CalloutTerminating, FilterFlags.None, weight)
{
    public Guid CalloutKey { get; } = calloutKey;

    public override FilterCondition[] GetConditions() => [];
}
