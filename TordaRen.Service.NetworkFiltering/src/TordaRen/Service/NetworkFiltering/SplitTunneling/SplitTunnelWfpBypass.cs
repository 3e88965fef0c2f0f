/*
 * Keeps a single set of split-tunnel bypass permit filters in the filter engine and swaps that set
 * as a whole. Exclude mode adds one IPv4 connect-layer permit for each plan host and each plan
 * subnet. Include mode adds one permit for a physical interface found by its index. Both modes
 * hand the new filter IDs to ReplaceFilters, which records them and only then deletes the previous
 * set. Clear deletes whatever set is recorded, and the _filterIds list is the only state these
 * calls share.
 */
using TordaRen.Common.Network;
using TordaRen.Common.Network.SplitTunneling;
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.NetworkManagement.Ndis;

namespace TordaRen.Service.NetworkFiltering.SplitTunneling;

/// <summary>
/// Host addresses and subnets to be permitted outside the tunnel.
/// </summary>
public sealed class SplitTunnelWfpPlan
{
    public List<IPAddress> HostAddresses { get; } = [];
    public List<CidrEntry> CidrRoutes { get; } = [];
}

internal sealed class SplitTunnelWfpBypass(IFilterEngine filterEngine) : ISplitTunnelWfpBypass
{
    private readonly IFilterEngine _filterEngine = filterEngine;
    /// <summary>
    /// IDs of the filters from the latest apply call; ReplaceFilters and Clear are the only places
    /// that change it.
    /// </summary>
    private readonly List<Guid> _filterIds = [];

    /// <summary>
    /// Exclude mode: permits the plan's IPv4 hosts and subnets,
    /// replacing any previously installed bypass filters.
    /// </summary>
    public void ApplyExcludeBypass(SplitTunnelWfpPlan plan, bool persistent)
    {
        var newIds = new List<Guid>();
        foreach (var host in plan.HostAddresses)
        {
            // IPv6 hosts are skipped because the filter is built on the IPv4 connect layer.
            if (host.AddressFamily != AddressFamily.InterNetwork)
            {
                continue;
            }

            var id = Guid.NewGuid();
            _filterEngine.CreateFilter(
                new PermitRemoteIpV4Filter(
                    id,
                    PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                    new("TordaRen VPN split tunnel bypass", $"Permit excluded host {host}"),
                    2,
                    host),
                persistent,
                false,
                false);
            newIds.Add(id);
        }

        foreach (var cidr in plan.CidrRoutes)
        {
            if (cidr.Network.AddressFamily != AddressFamily.InterNetwork)
            {
                continue;
            }

            var id = Guid.NewGuid();
            var mask = NetworkUtils.PrefixToMaskString(cidr.PrefixLength);
            // The filter ID reaches the engine only through the descriptor, in braced format, and
            // the same Guid is recorded in newIds for later deletion.
            var descriptor = PrivateNetworkV4Descriptor.Create(
                cidr.Network.ToString(), mask, id.ToString("B"));
            _filterEngine.CreateFilter(
                new PermitPrivateNetworkV4Filter(
                    new("TordaRen VPN split tunnel bypass", $"Permit excluded subnet {cidr.Network}/{cidr.PrefixLength}"),
                    descriptor),
                persistent,
                false,
                false);
            newIds.Add(id);
        }

        // All new filters exist before the old ones are deleted, so the bypass has no gap during
        // the swap.
        ReplaceFilters(newIds);
    }

    /// <summary>
    /// Include mode: permits outbound connections on the physical interface,
    /// replacing any previously installed bypass filters.
    /// </summary>
    public void ApplyIncludePhysicalBypass(uint physicalIfIndex, bool persistent)
    {
        var physical = FindInterfaceByIndex(physicalIfIndex);
        // With no matching interface, no filter is created and the previous bypass stays installed
        // and recorded.
        if (physical is null)
        {
            return;
        }

        NetworkUtils.ThrowIfFailed(
            (uint)PInvoke.ConvertInterfaceIndexToLuid(physicalIfIndex, out var physicalLuid));

        var id = Guid.NewGuid();
        _filterEngine.CreateFilter(
            new PermitNetworkInterfaceFilter(
                id,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                new("TordaRen VPN split tunnel include", "Permit physical interface " + physical.Name + " egress"),
                physicalLuid.Value),
            persistent,
            false,
            false);

        ReplaceFilters([id]);
    }

    /// <summary>
    /// Removes the prior bypass (if any), swaps in the new filter set,
    /// and records the new IDs for later clear.
    /// </summary>
    private void ReplaceFilters(List<Guid> newFilterIds)
    {
        // The old IDs are copied before the list is reused, so the deletion below still targets
        // the previous set.
        var previousFilterIds = _filterIds.ToArray();
        _filterIds.Clear();
        _filterIds.AddRange(newFilterIds);

        if (previousFilterIds.Length > 0)
        {
            _filterEngine.DeleteFiltersIfExist(previousFilterIds);
        }
    }

    public void Clear()
    {
        if (_filterIds.Count == 0)
        {
            return;
        }

        // The span reads the list in place; clearing afterwards keeps the IDs recorded if the
        // deletion throws.
        _filterEngine.DeleteFiltersIfExist(CollectionsMarshal.AsSpan(_filterIds));
        _filterIds.Clear();
    }

    private static NetworkInterface? FindInterfaceByIndex(uint ifIndex)
    {
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        // Loopback interfaces are skipped, and GetIPv4Properties throws
        // NetworkInformationException for interfaces without IPv4, so those are skipped too; the
        // first match on the IPv4 index wins.
        foreach (var netIf in interfaces)
        {
            if (netIf.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            try
            {
                var ipProps = netIf.GetIPProperties();
                var v4Props = ipProps.GetIPv4Properties();
                if (v4Props.Index == ifIndex)
                {
                    return netIf;
                }
            }
            catch (NetworkInformationException)
            {
            }
        }

        return null;
    }
}
