namespace TordaRen.Infrastructure.Services.Connections;

using TordaRen.Core.Interfaces.VPN;
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Rpc.Contracts;
using Microsoft.Extensions.Logging;

public sealed class PauseConnectionService(
    IVpnConnectionManager vpnConnectionManager,
    IVpnConnectionStateService vpnConnectionStateService,
    IRpcContractController rpcContractController,
    ILogger<PauseConnectionService> logger) :
    IPauseConnectionService,
    IRecipient<UserAuthStateChangedMessage>,
    IRecipient<VpnConnectionChangedMessage>,
    IRecipient<SubscriptionStatusChangedMessage>
{
    // Gate serializes the read+write of the fields below so that a resume request
    // racing with a disconnect cannot observe stale state.
    private readonly Lock _gate = new();
    private ConnectParameters? _lastConnectParameters;
    private bool? _lastSubscriptionStatusValue;
    private bool _dcWasUpdatedWhilePaused;

    public void Receive(UserAuthStateChangedMessage message)
    {
        if (!message.IsLoggedIn)
            CancelPause();
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        using var scope = _gate.EnterScope();

        // Any status that ends or restarts a session drops a pending dedicated-IP flag and the
        // cached city, so a later pause records its own.
        if (message.Status is VpnConnectionStatus.Disconnected or VpnConnectionStatus.Connecting or VpnConnectionStatus.Unreachable)
        {
            ResetState();
        }

        // Records the paused city only when no parameters are cached yet, as a resume fallback.
        if (message.Status == VpnConnectionStatus.Paused &&
            _lastConnectParameters is null &&
            message.ConnectionCountry is not null)
        {
            _lastConnectParameters = new ConnectParameters.City(message.ConnectionCountry.CityCode);
        }
    }

    public void Receive(SubscriptionStatusChangedMessage message)
    {
        using var scope = _gate.EnterScope();

        // Resets only on a change from subscribed to unsubscribed; the first message just records
        // the value.
        if (_lastSubscriptionStatusValue.GetValueOrDefault() && !message.HasSubscription)
            ResetState();

        _lastSubscriptionStatusValue = message.HasSubscription;
    }

    public async Task PauseConnection(TimeSpan pauseTime)
    {
        // VpnStatus is read under the gate purely as a "are we already paused" guard.
        using (_gate.EnterScope())
        {
            if (vpnConnectionStateService.VpnStatus == VpnConnectionStatus.Paused)
                throw new InvalidOperationException("Already paused");
        }

        // The pause call runs outside the gate, so the already-paused check and the pause are not
        // atomic.
        await rpcContractController.Pause(pauseTime, CancellationToken.None).ConfigureAwait(false);
    }

    public async Task ResumeConnection()
    {
        bool wasUpdatedDedicatedIp;
        ConnectParameters parameters;

        using (_gate.EnterScope())
        {
            if (vpnConnectionStateService.VpnStatus != VpnConnectionStatus.Paused)
                return;

            // Merging fallback: live context first, then last-seen cached city.
            parameters = vpnConnectionManager.CurrentConnectionContext?.ConnectParameters ?? _lastConnectParameters!;

            if (parameters is null)
            {
                logger.LogWarning("Resume requested but no connect parameters are known — ignoring");
                return;
            }

            // Capture the dedicated-IP-updated flag while still under the gate so a
            // concurrent disconnect can't wipe the flag between fallback selection and Connect.
            wasUpdatedDedicatedIp = _dcWasUpdatedWhilePaused;
            _dcWasUpdatedWhilePaused = false;
        }

        // After a dedicated-IP update while paused, the stored parameters are used for a normal
        // connect instead of a pause-resume context.
        if (wasUpdatedDedicatedIp)
            await vpnConnectionManager.Connect(parameters);
        else
            await vpnConnectionManager.Connect(new PauseResumeVpnConnectionContext(parameters)).ConfigureAwait(false);
    }

    public void CancelPause()
    {
        using var scope = _gate.EnterScope();
        ResetState();
    }

    public void NotifyOfDCUpdate()
    {
        // Only record the dedicated-IP update if we are still paused. Otherwise the
        // update would leak into the next legitimate pause/resume cycle.
        using var scope = _gate.EnterScope();
        if (vpnConnectionStateService.VpnStatus == VpnConnectionStatus.Paused)
            _dcWasUpdatedWhilePaused = true;
    }

    /// <summary>
    /// Clears the dedicated-IP flag and the cached connect parameters.
    /// </summary>
    private void ResetState()
    {
        _dcWasUpdatedWhilePaused = false;
        _lastConnectParameters = null;
    }
}
