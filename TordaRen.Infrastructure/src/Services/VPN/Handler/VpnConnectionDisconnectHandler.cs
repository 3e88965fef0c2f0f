/*
 * Tears down the VPN tunnel over the RPC controller, then closes the web VPN session. Disconnect
 * reports an RPC failure, logs and rethrows any exception, and closes the web session on every
 * path. StopVpn starts the same Disconnect without awaiting it.
 */
using TordaRen.Common.Extensions;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Interfaces.VPN.Handlers;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Rpc.Contracts;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN.Handler;

/// <summary>
/// Handles VPN server disconnection events and states.
/// </summary>
/// <remarks>
/// Initializes a new instance of <see cref="VpnConnectionDisconnectHandler"/>.
/// </remarks>
public sealed class VpnConnectionDisconnectHandler(
    IVpnConnectionStateService vpnConnectionStateService,
    IWebVpnSessionService webVpnSessionService,
    ISafeRpcContractController safeRpcContractController,
    IErrorLogReporter errorLogReporter,
    ILogger<VpnConnectionDisconnectHandler> logger)
    : VpnConnectionPolicyChangedHandlerBase(vpnConnectionStateService), IVpnConnectionDisconnectHandler
{
    /// <summary>
    /// These statuses are handed to the base class; the cancel handler lists Connecting and
    /// RebootRequired instead.
    /// </summary>
    protected override IReadOnlyCollection<VpnConnectionStatus> ApplicableVpnServerStatuses =>
    [
        VpnConnectionStatus.Connected,
        VpnConnectionStatus.Reconnecting
    ];

    protected override void StopVpn()
    {
        // Not awaited; a failure from Disconnect goes to SafeIgnore with the logger at Error
        // level.
        Disconnect().SafeIgnore(logger, LogLevel.Error);
    }

    /// <summary>
    /// Disconnects a VPN connection.
    /// </summary>
    public async Task Disconnect()
    {
        try
        {
            // CancellationToken.None means no caller token can stop the disconnect partway.
            await safeRpcContractController.OnException(ex =>
                errorLogReporter.Report("connection_failed", new Dictionary<string, object>
                {
                    ["message"] = "VPN disconnect failed",
                    ["error"] = ex.ToString()
                })).Disconnect(CancellationToken.None);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while disconnecting.");
            // Rethrowing lets awaiting callers, such as the cancel handler, see the failure.
            throw;
        }
        finally
        {
            // Runs even when the RPC disconnect throws, and is not awaited, so Disconnect can
            // return before the web session has closed.
            webVpnSessionService.Disconnect().SafeIgnore(logger, LogLevel.Warning);
        }
    }
}
