/*
 * Declares the same operations as the proxy, but reads the state synchronously. It also exposes
 * the last city code and a wait until activity settles.
 */
using TordaRen.Rpc.Contract.Entities.Connection;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle;

public interface IVpnConnectionService
{
    string LastConnectionCityCode { get; }

    Task<bool> Connect(VpnConnectionRequest request, CancellationToken cancellationToken);

    Task Pause(TimeSpan duration, CancellationToken cancellationToken);

    Task<bool> Resume(CancellationToken cancellationToken);

    Task Disconnect();

    Task TearDownTunnel();

    VpnConnectionState GetCurrentConnection();

    Task WaitUntilSettled();
}
