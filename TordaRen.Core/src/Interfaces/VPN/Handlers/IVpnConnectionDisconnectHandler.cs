/*
 * A single async operation that disconnects a VPN connection.
 */
namespace TordaRen.Core.Interfaces.VPN.Handlers;

public interface IVpnConnectionDisconnectHandler
{
    Task Disconnect();
}
