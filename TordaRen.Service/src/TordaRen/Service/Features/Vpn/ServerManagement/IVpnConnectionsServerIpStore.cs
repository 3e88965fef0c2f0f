/*
 * Stores and looks up a VPN server IP address by connection name.
 */
using System.Net;

namespace TordaRen.Service.Features.Vpn.ServerManagement;

public interface IVpnConnectionsServerIpStore
{
    void StoreConnectionServerIp(string connectionName, IPAddress serverIp);
    IPAddress GetConnectionServerIp(string connectionName);
}
