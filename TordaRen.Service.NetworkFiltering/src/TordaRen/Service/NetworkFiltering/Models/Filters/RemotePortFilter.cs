/*
 * Filter with no flags set, whose action, layer and weight the caller chooses, matching one IP
 * protocol and one remote port.
 */
using System;
using Windows.Win32;
using Windows.Win32.Networking.WinSock;

namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal sealed class RemotePortFilter : Filter
{
    readonly IPPROTO _protocol;
    readonly ushort _port;

    public RemotePortFilter(Guid key, Guid layerKey, DisplayData displayData, FilterAction action, byte weight, IPPROTO protocol, ushort port)
        : base(key, layerKey, displayData, action, FilterFlags.None, weight)
    {
        _protocol = protocol;
        _port = port;
    }

    public override FilterCondition[] GetConditions()
    {
        // WFP ANDs conditions on different fields, so IPPROTO_UDP with port 53 matches only UDP to
        // remote port 53, not TCP on the same port.
        return new[]
        {
            new FilterCondition(PInvoke.FWPM_CONDITION_IP_PROTOCOL, MatchType.Equal, new ConditionValue(DataType.Uint8, (byte)_protocol)),
            new FilterCondition(PInvoke.FWPM_CONDITION_IP_REMOTE_PORT, MatchType.Equal, new ConditionValue(DataType.Uint16, _port)),
        };
    }
}
