/*
 * Has the same signatures as IVpnConnectionService's Connect, Pause, Resume, Disconnect,
 * TearDownTunnel and GetCurrentConnection, but lacks LastConnectionCityCode and WaitUntilSettled.
 */
using TordaRen.Rpc.Contract.Entities.Connection;
using System;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Rpc;

public interface IVpnConnectionRequestHandler
{
    Task<bool> Connect(ConnectionRequest<VpnCredentials> request, CancellationToken cancellationToken);

    Task Pause(TimeSpan duration, CancellationToken cancellationToken);

    Task<bool> Resume(CancellationToken cancellationToken);

    Task Disconnect();

    Task TearDownTunnel();

    VpnConnectionState GetCurrentConnection();
}
