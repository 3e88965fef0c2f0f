/*
 * Abstract description of one WFP filter. Identity, layer, display text, action, flags and weight
 * are fixed at construction, and subclasses supply the match conditions through GetConditions,
 * which may call native APIs and throw.
 */
namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal abstract class Filter
{
    public Guid Key { get; }
    public Guid LayerKey { get; }
    public DisplayData DisplayData { get; }
    public FilterAction Action { get; }
    public FilterFlags Flags { get; }
    public byte Weight { get; }

    protected Filter(Guid key, Guid layerKey, DisplayData displayData, FilterAction action, FilterFlags flags, byte weight)
    {
        Key = key;
        LayerKey = layerKey;
        DisplayData = displayData;
        Action = action;
        Flags = flags;
        Weight = weight;
    }

    public abstract FilterCondition[] GetConditions();
}
