/*
 * Immutable snapshot pairing a server with its connection status; a default instance has a null
 * Server.
 */
using TordaRen.Contract.Entities.Server;
using TordaRen.Rpc.Contract.Enums;

namespace TordaRen.Contract.Entities.Connection;

public readonly struct VpnState(VpnServer server, VpnConnectionStatus connectionStatus)
{
    public VpnServer Server { get; } = server;
    public VpnConnectionStatus ConnectionStatus { get; } = connectionStatus;
}
