/*
 * Keeps VPN server addresses in memory, one per connection name; storing again under the same name
 * replaces the earlier address.
 */
using System.Collections.Generic;
using System.Net;
using TordaRen.VPN.Core.Interfaces.Connection;

namespace TordaRen.VPN.Core.Services;

public class VpnConnectionsServerIpStore : IVpnConnectionsServerIpStore
{
    /// <summary>
    /// Keys use the default ordinal, case-sensitive string comparison.
    /// </summary>
    private readonly Dictionary<string, IPAddress?> _connectionsServerIPs = new();

    #region Public methods

    public IPAddress? GetConnectionServerIp(string connectionName)
    {
        // A name never stored yields null.
        return _connectionsServerIPs.TryGetValue(connectionName, out var serverIp) ? serverIp : null;
    }

    public void StoreConnectionServerIp(string connectionName, IPAddress serverIp)
    {
        _connectionsServerIPs[connectionName] = serverIp;
    }

    #endregion
}
