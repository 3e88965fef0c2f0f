/*
 * Builds the block filters: an LLMNR block on UDP 5355, plus condition-free blocks on the IPv4 and
 * IPv6 connect layers that match every outbound connection at those layers. RemoveBlock deletes
 * all three by ID.
 */
using TordaRen.Service.NetworkFiltering.Configuration;
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;
using Windows.Win32;
using Windows.Win32.Networking.WinSock;

namespace TordaRen.Service.NetworkFiltering.Protection.Filters;

internal class KillSwitchFilters(IFilterEngine filterEngine)
{
    private readonly IFilterEngine _filterEngine = filterEngine;
    private const int LLMNR_UDP_PORT = 5355;

    /// <summary>
    /// Re-applied on every state change; a block already in place is the state asked for, not an error.
    /// </summary>
    public void ApplyBlock(bool persistent)
    {
        // LLMNR queries on UDP 5355 get an explicit block at weight 3, the same weight as the DNS
        // blocks.
        _filterEngine.CreateFilter(
            new RemotePortFilter(
                FilterIds.BlockLlmnrV4Id,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                displayData: new DisplayData("TordaRen VPN block LLMNR", "Block UDP 5355 outside VPN tunnel"),
                FilterAction.Block,
                weight: 3,
                protocol: IPPROTO.IPPROTO_UDP,
                port: LLMNR_UDP_PORT),
            persistent,
            throwIfAlreadyExists: false);

        // BlockLayerFilter has no conditions, so this filter covers every IPv4 connect attempt;
        // its weight of 1 is the lowest among these filters.
        _filterEngine.CreateFilter(
            new BlockLayerFilter(
                FilterIds.BlockIPV4Id,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                displayData: new DisplayData("TordaRen VPN block IPv4", "Block all IPv4 traffic")),
            persistent,
            throwIfAlreadyExists: false);

        _filterEngine.CreateFilter(
            new BlockLayerFilter(
                FilterIds.BlockIPV6Id,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
                displayData: new DisplayData("TordaRen VPN block IPv6", "Block all IPv6 traffic")),
            persistent,
            throwIfAlreadyExists: false);
    }

    /// <summary>
    /// Deletes all three block filters; any that are absent are skipped.
    /// </summary>
    public void RemoveBlock()
        => _filterEngine.DeleteFiltersIfExist([FilterIds.BlockIPV4Id, FilterIds.BlockIPV6Id, FilterIds.BlockLlmnrV4Id]);
}
