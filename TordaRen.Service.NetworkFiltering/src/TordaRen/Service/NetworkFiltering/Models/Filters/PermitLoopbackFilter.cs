/*
 * Builds a weight 2 permit filter whose only condition tests a bit in the connection's flags
 * field; the caller picks the layer.
 */
using Windows.Win32;

namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal sealed class PermitLoopbackFilter : Filter
{
    /// <summary>
    /// Weight 2 ranks this filter above weight 1 filters and below weight 3 filters on the same
    /// layer.
    /// </summary>
    public PermitLoopbackFilter(Guid key, Guid layerKey, DisplayData displayData) : base(key, layerKey, displayData, FilterAction.Permit, FilterFlags.ClearActionRight, 2)
    {

    }

    public override FilterCondition[] GetConditions()
    {
        // Requires the flag bit 0x00000001 to be set; MatchType.AllFlagsSet tests only that bit.
        var isLoopbackCondition = new FilterCondition(
            fieldKey: PInvoke.FWPM_CONDITION_FLAGS,
            matchType: MatchType.AllFlagsSet,
            conditionValue: new ConditionValue(DataType.Uint32, (uint)0x00000001));
        return [isLoopbackCondition];
    }
}
