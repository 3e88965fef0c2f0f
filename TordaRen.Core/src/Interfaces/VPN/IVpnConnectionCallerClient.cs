/*
 * Connects with a request, disconnects and reads the current connection status, all
 * asynchronously.
 */
using TordaRen.VPN.Contract.Requests;
using TordaRen.VPN.Contract.Response;

namespace TordaRen.Core.Interfaces.VPN;

public interface IVpnConnectionCallerClient
{
    Task Connect(VpnConnectionRequest connectionRequest);
    Task Disconnect();
    Task<ConnectionStatusResponse> GetCurrentConnection();
}
