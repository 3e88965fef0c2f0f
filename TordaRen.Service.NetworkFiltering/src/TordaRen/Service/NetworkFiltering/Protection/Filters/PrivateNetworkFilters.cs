/*
 * Creates and removes permits for local traffic: a DHCP server port permit, IPv4 and IPv6 loopback
 * permits, and one permit per entry in a fixed table of IPv4 ranges. ApplyPermit and RemovePermit
 * each handle the DHCP and loopback group first and the ranges second. Range filters are
 * identified by the keys in the table, so the same table drives both creating and deleting them.
 */
using TordaRen.Service.NetworkFiltering.Configuration;
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;
using Windows.Win32;
using Windows.Win32.Networking.WinSock;

namespace TordaRen.Service.NetworkFiltering.Protection.Filters;

internal class PrivateNetworkFilters(IFilterEngine filterEngine)
{
    private readonly IFilterEngine _filterEngine = filterEngine;
    private const int DHCP_UDP_PORT = 67;

    public void ApplyPermit(bool persistent)
    {
        PermitDhcpLoopback(persistent);
        PermitPrivateNetwork(persistent);
    }

    private void PermitPrivateNetwork(bool persistent)
    {
        var displayData = new DisplayData("TordaRen VPN permit private network");
        // Each descriptor becomes one filter. Removal deletes by each descriptor's Key, so a
        // filter created here is removed only if it carries that key.
        foreach (var descriptor in _privateNetworkDescriptors)
        {
            _filterEngine.CreateFilter(new PermitPrivateNetworkV4Filter(displayData, descriptor), persistent, true);
        }
    }

    private void PermitDhcpLoopback(bool persistent)
    {
        // Remote UDP port 67 is the DHCP server port. throwIfAlreadyExists is true here, so a
        // second ApplyPermit without RemovePermit asks the engine to fail.
        _filterEngine.CreateFilter(
            new RemotePortFilter(
                FilterIds.PermitDhcpV4Id,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                displayData: new DisplayData("TordaRen VPN permit DHCP", "Permit 67 UDP port"),
                FilterAction.Permit,
                weight: 4,
                protocol: IPPROTO.IPPROTO_UDP,
                port: DHCP_UDP_PORT),
            persistent,
            true);

        _filterEngine.CreateFilter(
            new PermitLoopbackFilter(
                FilterIds.PermitIPV4LoopbackId,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
                displayData: new DisplayData("TordaRen VPN permit IPv4 loopback", "Permit IPv4 loopback traffic")),
            persistent,
            true);

        _filterEngine.CreateFilter(
            new PermitLoopbackFilter(
                FilterIds.PermitIPV6LoopbackId,
                PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
                displayData: new DisplayData("TordaRen VPN permit IPv6 loopback", "Permit IPv6 loopback traffic")),
            persistent,
            true);
    }

    public void RemovePermit()
    {
        RemoveDhcpLoopback();
        RemovePrivateNetwork();
    }

    private void RemoveDhcpLoopback()
        => _filterEngine.DeleteFiltersIfExist(
            [FilterIds.PermitDhcpV4Id,
            FilterIds.PermitIPV4LoopbackId,
            FilterIds.PermitIPV6LoopbackId]);

    private void RemovePrivateNetwork()
    {
        // The table has six entries, so a stack buffer of six GUIDs avoids a heap array for the
        // delete call.
        Span<Guid> guids = stackalloc Guid[_privateNetworkDescriptors.Length];
        for (var i = 0; i < _privateNetworkDescriptors.Length; i++)
        {
            guids[i] = _privateNetworkDescriptors[i].Key;
        }
        _filterEngine.DeleteFiltersIfExist(guids);
    }

    private static readonly PrivateNetworkV4Descriptor[] _privateNetworkDescriptors =
    [
        PrivateNetworkV4Descriptor.Create("10.0.0.0",        "255.0.0.0",       "{1978A243-0F38-4DF1-8CA4-45F8ABFE422F}"),
        PrivateNetworkV4Descriptor.Create("169.254.0.0",     "255.255.0.0",     "{F8681822-D0C2-462F-8BBF-140DD8829489}"),
        PrivateNetworkV4Descriptor.Create("172.16.0.0",      "255.240.0.0",     "{84700366-E11B-45FE-9DAE-D60D038A7A51}"),
        PrivateNetworkV4Descriptor.Create("192.168.0.0",     "255.255.0.0",     "{5B09DF7F-7141-4DAA-9D2B-6567603948B9}"),
        PrivateNetworkV4Descriptor.Create("224.0.0.0",       "240.0.0.0",       "{47C577A1-CFAE-4923-BFD9-1D2003ECD63C}"),
        PrivateNetworkV4Descriptor.Create("255.255.255.255", "255.255.255.255", "{DD10E7E8-101A-446D-8C66-40B87E1D3BEA}")
    ];
}
