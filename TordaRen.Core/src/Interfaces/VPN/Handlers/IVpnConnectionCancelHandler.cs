/*
 * A single async operation that cancels a VPN connection.
 */
namespace TordaRen.Core.Interfaces.VPN.Handlers;

public interface IVpnConnectionCancelHandler
{
    Task Cancel();
}
