using System.Collections.Generic;
using System.Net;
using TordaRen.VPN.Core.Interfaces.Connection;

namespace TordaRen.VPN.Core.Services;

public class VpnConnectionsServerIpStore : IVpnConnectionsServerIpStore
{
    private readonly Dictionary<string, IPAddress?> _connectionsServerIPs = new();

    #region Public methods

    public IPAddress? GetConnectionServerIp(string connectionName)
    {
        // The indexer throws KeyNotFoundException for a name never stored, rather than returning
        // null; callers must store first.
        return _connectionsServerIPs[connectionName];
    }

    public void StoreConnectionServerIp(string connectionName, IPAddress serverIp)
    {
        // Storing again under the same name replaces the earlier address.
        _connectionsServerIPs[connectionName] = serverIp;
    }

    #endregion
}
