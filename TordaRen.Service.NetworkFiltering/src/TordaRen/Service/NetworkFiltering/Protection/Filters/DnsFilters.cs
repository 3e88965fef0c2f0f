/*
 * Adds and removes filters on remote port 53 for UDP and TCP, on the IPv4 connect layer only. The
 * permit pair uses weight 4 and the block pair weight 3, so when both pairs are present the permit
 * pair carries the higher weight. Each pair is created and deleted independently by its own Apply
 * and Remove methods. Every create passes throwIfAlreadyExists false, so repeated calls leave
 * existing filters as they are.
 */
using TordaRen.Service.NetworkFiltering.Configuration;
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;
using Windows.Win32;
using Windows.Win32.Networking.WinSock;

namespace TordaRen.Service.NetworkFiltering.Protection.Filters;

internal sealed class DnsFilters(IFilterEngine filterEngine)
{
    private readonly IFilterEngine _filterEngine = filterEngine;
    private const int DNS_PORT = 53;

    /// <summary>
    /// Like the blocks, re-applied on state changes; filters already in place are kept.
    /// </summary>
    public void ApplyPermit(bool persistent)
    {
        // The UDP filter covers ordinary DNS queries; the second filter covers the same port over
        // TCP.
        _filterEngine.CreateFilter(
            new RemotePortFilter(
                FilterIds.PermitDnsUdpV4Id,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                displayData: new DisplayData("TordaRen VPN permit DNS", "Permit UDP 53"),
                FilterAction.Permit,
                weight: 4,
                protocol: IPPROTO.IPPROTO_UDP,
                port: DNS_PORT),
            persistent,
            throwIfAlreadyExists: false);

        _filterEngine.CreateFilter(
            new RemotePortFilter(
                FilterIds.PermitDnsTcpV4Id,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                displayData: new DisplayData("TordaRen VPN permit DNS over TCP", "Permit TCP 53"),
                FilterAction.Permit,
                weight: 4,
                protocol: IPPROTO.IPPROTO_TCP,
                port: DNS_PORT),
            persistent,
            throwIfAlreadyExists: false);
    }

    /// <summary>
    /// Deletes only the permit pair; the block pair is left for RemoveBlock.
    /// </summary>
    public void RemovePermit()
        => _filterEngine.DeleteFiltersIfExist([FilterIds.PermitDnsUdpV4Id, FilterIds.PermitDnsTcpV4Id]);

    /// <summary>
    /// Weight 3 sits between the DNS permits at 4 and the condition-free BlockLayerFilter at 1.
    /// </summary>
    public void ApplyBlock(bool persistent)
    {
        _filterEngine.CreateFilter(
            new RemotePortFilter(
                FilterIds.BlockDnsUdpV4Id,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                displayData: new DisplayData("TordaRen VPN block DNS outside tunnel", "Block UDP 53 outside VPN tunnel"),
                FilterAction.Block,
                weight: 3,
                protocol: IPPROTO.IPPROTO_UDP,
                port: DNS_PORT),
            persistent,
            throwIfAlreadyExists: false);

        _filterEngine.CreateFilter(
            new RemotePortFilter(
                FilterIds.BlockDnsTcpV4Id,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                displayData: new DisplayData("TordaRen VPN block DNS over TCP outside tunnel", "Block TCP 53 outside VPN tunnel"),
                FilterAction.Block,
                weight: 3,
                protocol: IPPROTO.IPPROTO_TCP,
                port: DNS_PORT),
            persistent,
            throwIfAlreadyExists: false);
    }

    /// <summary>
    /// IDs already absent are skipped, so this does nothing harmful when ApplyBlock never ran.
    /// </summary>
    public void RemoveBlock()
        => _filterEngine.DeleteFiltersIfExist([FilterIds.BlockDnsUdpV4Id, FilterIds.BlockDnsTcpV4Id]);
}
