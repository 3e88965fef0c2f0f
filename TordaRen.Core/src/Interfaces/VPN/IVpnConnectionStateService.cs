/*
 * Holds the current VpnState and connection status. UpdateState has two overloads: one takes a
 * connection state with an optional error, and the other takes a status and server with optional
 * connect parameters.
 */
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Entities.Server;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contract.Enums;

namespace TordaRen.Core.Interfaces.VPN;

public interface IVpnConnectionStateService
{
    VpnState CurrentState { get; }
    VpnConnectionStatus VpnStatus { get; }

    void UpdateState(VpnConnectionState state, VpnConnectionError? error = null);
    void UpdateState(VpnConnectionStatus connectionStatus, VpnServer vpnServer, ConnectParameters? connectParameters = null);
}
