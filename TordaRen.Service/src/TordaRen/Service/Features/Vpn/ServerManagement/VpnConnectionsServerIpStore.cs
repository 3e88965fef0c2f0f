/*
 * Keeps one server IP per connection name in memory. Storing a name again overwrites its entry,
 * and reading a name that was never stored throws KeyNotFoundException from the dictionary
 * indexer.
 */
using System.Net;

namespace TordaRen.Service.Features.Vpn.ServerManagement;

public class VpnConnectionsServerIpStore : IVpnConnectionsServerIpStore {
    private readonly Dictionary<string, IPAddress> _connectionsServerIPs = new();

    public IPAddress GetConnectionServerIp(string connectionName) {
        return _connectionsServerIPs[connectionName];
    }

    public void StoreConnectionServerIp(string connectionName, IPAddress serverIp) {
        _connectionsServerIPs[connectionName] = serverIp;
    }
}
