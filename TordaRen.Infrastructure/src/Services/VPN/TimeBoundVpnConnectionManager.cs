/*
 * Wraps another connection manager and caps each connect attempt at ten seconds. The caller's
 * token is linked with a ten-second timer into one token passed to the wrapped manager, and a
 * cancellation caused only by the timer is rethrown as a TimeoutException. The current timeout
 * source is kept in a field shared by DoConnect and Receive, and a Connected status message
 * disposes it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Contract.Resources;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.VPN.Contract.Entities;
using TordaRen.VPN.Contract.Enums;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.Infrastructure.Services.VPN;

/// <summary>
/// Decorator for IVpnConnectionManager that adds deterministic timeout.
/// Cancels connection attempts after a fixed time limit.
/// </summary>
public sealed class TimeBoundVpnConnectionManager : IVpnConnectionManager, IRecipient<VpnConnectionChangedMessage>
{
    private static readonly TimeSpan _connectionTimeout = TimeSpan.FromSeconds(10);
    
    private readonly IVpnConnectionManager _decorated;
    private CancellationTokenSource? _timeoutCts;

    public TimeBoundVpnConnectionManager(IVpnConnectionManager decorated)
    {
        _decorated = decorated;
    }

    public ServerCredentials CurrentConnectionCredentials => _decorated.CurrentConnectionCredentials;

    public bool CurrentConnectionUsedPrivatePool => _decorated.CurrentConnectionUsedPrivatePool;

    /// <inheritdoc />
    public Task Connect(ConnectParameters connectParameters, CancellationToken cancellationToken)
    {
        return DoConnect(innerCancellationToken => _decorated.Connect(connectParameters, innerCancellationToken), cancellationToken);
    }

    /// <inheritdoc />
    public Task Connect(ServerCredentials credentials, bool usePrivatePool, CancellationToken cancellationToken)
    {
        return DoConnect(innerCancellationToken => _decorated.Connect(credentials, usePrivatePool, innerCancellationToken), cancellationToken);
    }

    private async Task DoConnect(Func<CancellationToken, Task> connectFunc, CancellationToken cancellationToken)
    {
        // Each attempt gets a fresh source; the previous one is disposed before the field is
        // replaced.
        _timeoutCts?.Dispose();

        // The linked token is cancelled by either the caller's token or the timer set on the next
        // line.
        _timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _timeoutCts.CancelAfter(_connectionTimeout);

        try
        {
            await connectFunc.Invoke(_timeoutCts.Token);
        }
        catch (Exception ex) when (ex.IsOrAnyInnerIsOfExceptionType<OperationCanceledException>() && 
                                    _timeoutCts.IsCancellationRequested && 
                                    !cancellationToken.IsCancellationRequested)
        {
            // Clearing the field makes the null check in Receive skip a source that is already
            // disposed.
            _timeoutCts.Dispose();
            _timeoutCts = null;
            throw new TimeoutException("VPN connection timeout", ex);
        }
    }

    /// <inheritdoc />
    public Task Disconnect()
    {
        return _decorated.Disconnect();
    }

    /// <inheritdoc />
    public Task<VpnServer> GetConnectedVpnServer()
    {
        return _decorated.GetConnectedVpnServer();
    }

    /// <inheritdoc />
    public void Receive(VpnConnectionChangedMessage message)
    {
        // Only a Connected status with a live source has any effect; other statuses leave the
        // source as it is.
        if (message.Status == VpnConnectionStatus.Connected && _timeoutCts != null)
        {
            _timeoutCts.Dispose();
            _timeoutCts = null;
        }
    }
}
