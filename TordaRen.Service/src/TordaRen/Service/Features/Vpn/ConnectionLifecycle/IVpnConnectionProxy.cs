/*
 * Declares the asynchronous VPN connection operations: connect, timed pause, resume, disconnect,
 * tunnel teardown and reading the current state.
 */
using TordaRen.Rpc.Contract.Entities.Connection;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

public interface IVpnConnectionProxy
{
    Task<bool> Connect(VpnConnectionRequest request, CancellationToken cancellationToken);

    Task Pause(TimeSpan duration, CancellationToken cancellationToken);

    Task<bool> Resume(CancellationToken cancellationToken);

    Task Disconnect();

    Task TearDownTunnel();

    Task<VpnConnectionState> GetCurrentConnection();
}
