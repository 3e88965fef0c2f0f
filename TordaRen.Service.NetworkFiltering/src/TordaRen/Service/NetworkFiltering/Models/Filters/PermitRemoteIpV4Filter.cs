/*
 * Permit filter that matches one remote IPv4 address at a layer and weight the caller chooses.
 */
using System;
using System.Net;
using TordaRen.Common.Network;
using Windows.Win32;

namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal sealed class PermitRemoteIpV4Filter : Filter
{
    readonly IPAddress _remoteIP;

    public PermitRemoteIpV4Filter(Guid key, Guid layerKey, DisplayData displayData, byte weight, IPAddress remoteIP)
        : base(key, layerKey, displayData, FilterAction.Permit, FilterFlags.ClearActionRight, weight)
    {
        _remoteIP = remoteIP;
    }

    public override FilterCondition[] GetConditions()
    {
        // The address travels as a FWP_UINT32 condition built by
        // NetworkUtils.ConvertIPAddressV4ToHostOrderUint, the host-order form WFP uses for IPv4
        // address fields.
        return new[]
        {
            new FilterCondition(
                fieldKey: PInvoke.FWPM_CONDITION_IP_REMOTE_ADDRESS,
                matchType: MatchType.Equal,
                conditionValue: new ConditionValue(
                    DataType.Uint32,
                    NetworkUtils.ConvertIPAddressV4ToHostOrderUint(_remoteIP)))
        };
    }
}
