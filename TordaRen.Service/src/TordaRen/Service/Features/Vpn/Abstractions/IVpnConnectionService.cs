/*
 * Service-level VPN control: connect with credentials, timed pause, resume, disconnect, tunnel
 * teardown, a current-state query, and a wait until operations settle.
 */
using TordaRen.Rpc.Contract.Entities.Connection;
using System.Threading.Tasks;

namespace TordaRen.Service.Features.Vpn.Abstractions;

public interface IVpnConnectionService
{
    string LastConnectionCityCode { get; }
    /// <summary>
    /// Connect and Resume report success as a bool, while Pause, Disconnect and TearDownTunnel
    /// return plain tasks.
    /// </summary>
    Task<bool> Connect(ConnectionRequest<VpnCredentials> request, CancellationToken cancellationToken);

    Task Pause(TimeSpan duration, CancellationToken cancellationToken);

    Task<bool> Resume(CancellationToken cancellationToken);

    Task Disconnect();

    Task TearDownTunnel();

    VpnConnectionState GetCurrentConnection();

    Task WaitUntilSettled();
}
