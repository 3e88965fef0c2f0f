/*
 * Permit filter at the IPv4 outbound-connect ALE layer, ranked at PrivateNetworkFilterWeight,
 * whose single condition matches the remote address against one private network's address and
 * mask.
 */
using TordaRen.Service.NetworkFiltering.Configuration;
using System.Net.Sockets;
using Windows.Win32;
using Windows.Win32.Networking.WinSock;

namespace TordaRen.Service.NetworkFiltering.Models.Filters;

internal sealed class PermitPrivateNetworkV4Filter : Filter
{
    readonly PrivateNetworkV4Descriptor _privateNetworkDescriptor;

    /// <summary>
    /// Permits outbound connections to one private IPv4 network, under the key the descriptor carries.
    /// </summary>
    public PermitPrivateNetworkV4Filter(DisplayData displayData, PrivateNetworkV4Descriptor privateNetworkDescriptor)
        : base(privateNetworkDescriptor.Key, PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4, displayData, FilterAction.Permit,
            FilterFlags.ClearActionRight, FilterWeights.PrivateNetworkFilterWeight)
    {
        _privateNetworkDescriptor = privateNetworkDescriptor;
    }

    public override FilterCondition[] GetConditions()
    {
        // Each call builds a new ConditionValue from the descriptor's IpAddress and Mask. Two
        // filters built from one descriptor share its key, so adding the second one returns
        // FWP_E_ALREADY_EXISTS.
        return new[]
        {
            new FilterCondition(
                PInvoke.FWPM_CONDITION_IP_REMOTE_ADDRESS,
                MatchType.Equal,
                new ConditionValue(DataType.Ipv4AddressAndMask, _privateNetworkDescriptor))
        };
    }
}
