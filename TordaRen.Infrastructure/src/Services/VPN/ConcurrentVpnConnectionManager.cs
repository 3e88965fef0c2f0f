using System;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Entities.Server;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.VPN.Contract.Entities;

namespace TordaRen.Infrastructure.Services.VPN;

/// <summary>
/// Decorator for IVpnConnectionManager that cancels previous operations before starting new ones.
/// This prevents race conditions when users spam-click connect multiple servers.
/// </summary>
public sealed class ConcurrentVpnConnectionManager(
    IVpnConnectionManager decorated,
    ICancellationService cancellationService) : IVpnConnectionManager
{
    /// <summary>
    /// Requests within one second of the previous one are dropped.
    /// </summary>
    private readonly TimeSpan _spamClickDelay = TimeSpan.FromSeconds(1);
    private DateTime _lastConnectionRequestTime;

    public ServerCredentials CurrentConnectionCredentials => decorated.CurrentConnectionCredentials;

    public bool CurrentConnectionUsedPrivatePool => decorated.CurrentConnectionUsedPrivatePool;

    /// <inheritdoc />
    public Task Connect(ConnectParameters connectParameters, CancellationToken cancellationToken)
    {
        // The caller's token is replaced by the shared cancellation service token so a newer
        // request can cancel this one.
        return DoConnect(() => decorated.Connect(connectParameters, cancellationService.Token));
    }

    /// <inheritdoc />
    public Task Connect(ServerCredentials credentials, bool usePrivatePool, CancellationToken cancellationToken)
    {
        return DoConnect(() => decorated.Connect(credentials, usePrivatePool, cancellationService.Token));
    }

    private async Task DoConnect(Func<Task> connectFunc)
    {
        // The timestamp is updated even for dropped requests, so steady clicking under one second
        // apart keeps every click ignored. Example: clicks at 0.0s, 0.8s and 1.6s run only the
        // first.
        if (DateTime.Now - _lastConnectionRequestTime <= _spamClickDelay)
        {
            // User is most likely not trying to connect to a different server
            // We will just ignore this request
            _lastConnectionRequestTime = DateTime.Now;
            return;
        }
        _lastConnectionRequestTime = DateTime.Now;

        // Cancels any attempt still in progress before starting the new one, so only the latest
        // connect stays active.
        cancellationService.CancelAndReset();

        await connectFunc();
    }

    /// <inheritdoc />
    public Task Disconnect()
    {
        return decorated.Disconnect();
    }

    /// <inheritdoc />
    public Task<VpnServer> GetConnectedVpnServer()
    {
        return decorated.GetConnectedVpnServer();
    }
}
