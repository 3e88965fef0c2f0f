using TordaRen.Common.Extensions;
using TordaRen.Contract.Extensions;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Interfaces.VPN.Handlers;
using TordaRen.Rpc.Contract.Enums;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN.Handler;

/// <summary>
/// Handles user-initiated cancellation of a VPN connection — from the connecting and
/// connected states, and also during security hardening (RebootRequired) —
/// then tears the tunnel down.
/// </summary>
/// <remarks>
/// Initializes a new instance of <see cref="VpnConnectionCancelHandler"/>.
/// </remarks>
public sealed class VpnConnectionCancelHandler(
    IVpnConnectionStateService vpnConnectionStateService,
    IVpnConnectionPipeline vpnConnectionPipeline,
    IVpnConnectionDisconnectHandler vpnConnectionDisconnectHandler,
    ILogger<VpnConnectionCancelHandler> logger)
    : VpnConnectionPolicyChangedHandlerBase(vpnConnectionStateService), IVpnConnectionCancelHandler
{
    private readonly IVpnConnectionStateService _vpnConnectionStateService = vpnConnectionStateService;

    protected override IReadOnlyCollection<VpnConnectionStatus> ApplicableVpnServerStatuses =>
    [
        VpnConnectionStatus.Connecting,
        VpnConnectionStatus.RebootRequired
    ];

    /// <summary>
    /// Cancels the current VPN connection attempt.
    /// </summary>
    public async Task Cancel()
    {
        var status = _vpnConnectionStateService.VpnStatus;
        // Connected is accepted here though absent from ApplicableVpnServerStatuses, so an
        // explicit cancel also tears down a live tunnel.
        if (!status.IsAnyOf(VpnConnectionStatus.RebootRequired, VpnConnectionStatus.Connecting,
                VpnConnectionStatus.Connected))
        {
            logger.LogInformation("Cancel ignored — nothing in progress (status: {Status})", status);
            return;
        }

        logger.LogInformation("Cancelling VPN connect (status: {Status})", status);
        // Cancelling is set before the pipeline awaits, so observers see the change of state even
        // if the pipeline or disconnect throws.
        OnConnectionCancelling();

        await vpnConnectionPipeline.Cancel();
        // Disconnect runs after the pipeline has stopped, so no connect attempt can bring the
        // tunnel back up after teardown.
        await vpnConnectionDisconnectHandler.Disconnect();
    }

    protected override void StopVpn()
    {
        // Policy changes call this synchronously; exceptions are logged at Error and not rethrown.
        Cancel().SafeIgnore(logger, LogLevel.Error);
    }

    /// <summary>
    /// Occurs when VPN connection is cancelling by user.
    /// </summary>
    private void OnConnectionCancelling()
    {
        _vpnConnectionStateService.UpdateState(VpnConnectionStatus.Cancelling,
            _vpnConnectionStateService.CurrentState.Server);
    }
}
