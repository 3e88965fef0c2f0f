/*
 * Permits the traffic a VPN connection needs: outbound IPv4 connections to the server address, and
 * all connections through the tunnel adapter, identified by its LUID, on both IP versions.
 * ApplyPermit acts only when the connection parameters are VpnConnectionParams. RemovePermit
 * deletes the three IDs whatever the connection was.
 */
using TordaRen.Service.NetworkFiltering.Configuration;
using TordaRen.Service.NetworkFiltering.Engine;
using TordaRen.Service.NetworkFiltering.Entities;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;
using Windows.Win32;

namespace TordaRen.Service.NetworkFiltering.Protection.Filters;

internal class VpnFilters(IFilterEngine filterEngine)
{
    private readonly IFilterEngine _filterEngine = filterEngine;

    public void ApplyPermit(FirewallParams firewallParams)
    {
        // Any other connection type, or null, returns with no filters created.
        if (firewallParams.Connection is not VpnConnectionParams connection)
        {
            return;
        }

        PermitServerAddress(connection, firewallParams.Persistent);
        PermitTunnel(connection, firewallParams.Persistent);
    }

    private void PermitServerAddress(VpnConnectionParams connection, bool persistent)
    {
        // Weight 1 is passed positionally, and only an IPv4-layer filter is made for the server
        // address.
        _filterEngine.CreateFilter(
        new PermitRemoteIpV4Filter(
            FilterIds.PermitServerAddressId,
            PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            displayData: new DisplayData("TordaRen VPN permit server address", "Permit server ip"),
            1,
            connection.ServerIp),
        persistent,
        true);

    }

    private void PermitTunnel(VpnConnectionParams connection, bool persistent)
    {
        // Without an adapter LUID, only the server address permit is applied and the tunnel
        // permits are skipped.
        if (connection.AdapterLuid is not ulong adapterLuid)
        {
            return;
        }

        var displayData = new DisplayData("TordaRen VPN permit VPN tunnel", "Permit NT adapter traffic");

        // The same LUID and display data serve both the IPv4 and IPv6 filters, so all traffic on
        // the tunnel interface is permitted.
        _filterEngine.CreateFilter(
        new PermitNetworkInterfaceFilter(
            FilterIds.PermitVPNTunnelV4Id,
            PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
            displayData: displayData,
            interfaceLuid: adapterLuid),
        persistent,
        true);

        _filterEngine.CreateFilter(
        new PermitNetworkInterfaceFilter(
            FilterIds.PermitVPNTunnelV6Id,
            PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
            displayData: displayData,
            interfaceLuid: adapterLuid),
        persistent,
        true);
    }

    public void RemovePermit()
    {
        RemoveServerAddress();
        RemoveTunnel();
    }

    private void RemoveServerAddress()
        => _filterEngine.DeleteFiltersIfExist([FilterIds.PermitServerAddressId]);

    private void RemoveTunnel()
        => _filterEngine.DeleteFiltersIfExist([FilterIds.PermitVPNTunnelV4Id, FilterIds.PermitVPNTunnelV6Id]);
}
