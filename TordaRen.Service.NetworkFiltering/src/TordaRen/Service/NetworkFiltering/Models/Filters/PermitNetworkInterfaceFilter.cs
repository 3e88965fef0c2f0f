/*
 * Builds a permit filter on the caller's layer whose only condition is an exact 64-bit match on
 * the local interface LUID fixed at construction.
 */
using Windows.Win32;

namespace TordaRen.Service.NetworkFiltering.Models.Filters;

/// <summary>
/// Permits traffic whose local interface has the given LUID, with weight 4.
/// </summary>
internal sealed class PermitNetworkInterfaceFilter(Guid key, Guid layerKey, DisplayData displayData, ulong interfaceLuid) : Filter(key, layerKey, displayData, FilterAction.Permit, FilterFlags.None, 4)
{
    private readonly ulong _interfaceLuid = interfaceLuid;

    public override FilterCondition[] GetConditions()
    {
        var localInterfaceCondition = new FilterCondition(
            fieldKey: PInvoke.FWPM_CONDITION_IP_LOCAL_INTERFACE,
            matchType: MatchType.Equal,
            conditionValue: new ConditionValue(DataType.Uint64, _interfaceLuid));
        // A new array is built on each call, but the LUID never changes, so every call gives the
        // same condition.
        return [localInterfaceCondition];
    }
}
