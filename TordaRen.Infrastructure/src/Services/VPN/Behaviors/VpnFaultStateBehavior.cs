/*
 * Wraps the rest of the connect pipeline and turns its outcome into published RPC state. A denied
 * result only publishes Disconnected. A failure result or any exception first tries to tear down a
 * tunnel the service may still hold, then publishes Disconnected. A VpnConnectFaultException
 * becomes a failure result, and all other exceptions are rethrown after cleanup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Interfaces.VPN.Exceptions;
using TordaRen.Core.Interfaces.VPN.Handlers;
using TordaRen.Rpc.Contracts;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN.Behaviors;

/// <summary>
/// Translates connect pipeline failures into RPC state, and tears down a tunnel the service may have established
/// before the connect flow gave up.
/// </summary>
public sealed class VpnFaultStateBehavior(
    IVpnConnectionStateService vpnConnectionStateService,
    IVpnConnectionDisconnectHandler vpnConnectionDisconnectHandler,
    ISafeRpcContractController vpnServiceCaller,
    ILogger<VpnFaultStateBehavior> logger) : IVpnConnectionBehavior
{
    public async Task<VpnConnectPipelineResult> Execute(VpnConnectionContext context,
        Func<CancellationToken, Task<VpnConnectPipelineResult>> next, CancellationToken ct)
    {
        try
        {
            // Success results pass through untouched.
            var result = await next(ct).ConfigureAwait(false);

            switch (result)
            {
                // A denial skips tunnel teardown and only resets the published state.
                case VpnConnectPipelineResult.DeniedVpnConnectPipelineResult:
                    SendDisconnectState(context);
                    break;

                case VpnConnectPipelineResult.FailureVpnConnectPipelineResult:
                    await CommitDisconnect(context, ct);
                    break;
            }

            return result;
        }
        catch (VpnConnectFaultException)
        {
            // The fault is absorbed here, so callers see a failure result rather than an
            // exception.
            await CommitDisconnect(context, ct);
            return new VpnConnectPipelineResult.FailureVpnConnectPipelineResult();
        }
        catch (Exception)
        {
            // Cleanup also runs for cancellation and unexpected errors before the exception
            // propagates.
            await CommitDisconnect(context, ct);
            throw;
        }
    }

    private async Task CommitDisconnect(VpnConnectionContext context, CancellationToken ct)
    {
        // When the caller has cancelled, teardown is skipped but Disconnected is still published.
        if (!ct.IsCancellationRequested)
            await DisconnectAbandonedTunnel();

        SendDisconnectState(context);
    }

    /// <summary>
    /// Tears down the tunnel the service may still hold after a failed connect.
    /// </summary>
    private async Task DisconnectAbandonedTunnel()
    {
        try
        {
            // This uses CancellationToken.None so the state query is not tied to the connect
            // flow's token. The state is read only for the log line.
            var vpnConnectionState = await vpnServiceCaller.GetConnectionState(CancellationToken.None);
            logger.LogInformation(
                "Connect failed while the service may still hold a tunnel (city: {CityCode}, status: {Status}) — disconnecting",
                vpnConnectionState?.CityCode, vpnConnectionState?.ConnectionStatus);
            await vpnConnectionDisconnectHandler.Disconnect();
        }
        catch (Exception ex)
        {
            // Teardown errors are logged and swallowed so that CommitDisconnect still publishes
            // Disconnected.
            logger.LogWarning(ex, "Failed to tear down the abandoned tunnel after a failed connect");
        }
    }

    private void SendDisconnectState(VpnConnectionContext context) =>
        vpnConnectionStateService.UpdateState(
            connectionStatus: Rpc.Contract.Enums.VpnConnectionStatus.Disconnected,
            vpnServer: null,
            connectParameters: context.ConnectParameters);
}
