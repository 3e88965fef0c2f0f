using TordaRen.Rpc.Contract.Entities.Connection;

namespace TordaRen.Rpc.Contracts;

/// <summary>
/// The VPN connection the service holds.
/// </summary>
public interface IVpnServiceRpc
{
    Task<bool> Connect(ConnectionRequest<VpnCredentials> request, CancellationToken cancellationToken);
    Task<bool> DetectOtherVpn(CancellationToken cancellationToken);
    Task Pause(TimeSpan duration, CancellationToken cancellationToken);
    Task<bool> Resume(CancellationToken cancellationToken);
    Task Disconnect(CancellationToken cancellationToken);
    Task TearDownTunnel(CancellationToken cancellationToken);
    Task<VpnConnectionState> GetConnectionState(CancellationToken cancellationToken = default);
    Task<DateTime?> GetLastConnectionTime(CancellationToken cancellationToken);
}
