/*
 * Connects from parameters or a prepared context, exposes a nullable current context, and returns
 * the connected server, which may be null.
 */
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Entities.Server;

namespace TordaRen.Core.Interfaces.VPN;

public interface IVpnConnectionManager
{
    VpnConnectionContext? CurrentConnectionContext { get; }
    Task Connect(ConnectParameters connectParameters);
    Task Connect(VpnConnectionContext context);
    Task<VpnServer?> GetConnectedVpnServer();
}
