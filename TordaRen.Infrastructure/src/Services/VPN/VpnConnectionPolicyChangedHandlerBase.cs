using TordaRen.Contract.Messages;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Core.Interfaces.VPN;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.Infrastructure.Services.VPN;

/// <summary>
/// Reacts to account-policy changes that invalidate an established VPN
/// connection: the subscription lapsing, or signing out.
///
/// Both reactions only stop the VPN when its status is one of
/// <see cref="ApplicableVpnServerStatuses"/>.
/// </summary>
public abstract class VpnConnectionPolicyChangedHandlerBase :
    IRecipient<SubscriptionStatusChangedMessage>,
    IRecipient<UserAuthStateChangedMessage>
{
    private readonly IVpnConnectionStateService _vpnConnectionStateService;
    /// <summary>
    /// Starts false, so the first message only records the state; a lapse is detected only as a
    /// true-to-false change between consecutive messages.
    /// </summary>
    private bool _lastHasActiveSubscription;

    /// <summary>
    /// The statuses in which a policy change warrants stopping the VPN.
    /// </summary>
    protected abstract IReadOnlyCollection<VpnConnectionStatus> ApplicableVpnServerStatuses { get; }

    /// <summary>Stops the VPN.</summary>
    protected abstract void StopVpn();

    protected VpnConnectionPolicyChangedHandlerBase(
        IVpnConnectionStateService vpnConnectionStateService)
    {
        _vpnConnectionStateService = vpnConnectionStateService;
    }

    public void Receive(SubscriptionStatusChangedMessage message)
    {
        // Repeated "no subscription" messages do not stop the VPN again, since the stored flag is
        // already false.
        if (_lastHasActiveSubscription && !message.HasSubscription)
        {
            StopIfApplicable();
        }

        _lastHasActiveSubscription = message.HasSubscription;
    }

    public void Receive(UserAuthStateChangedMessage message)
    {
        // Signing out invalidates the running connection.
        if (!message.IsLoggedIn)
        {
            // Each sign-out message checks the status anew; there is no edge detection as with the
            // subscription.
            StopIfApplicable();
        }
    }

    private void StopIfApplicable()
    {
        if (ApplicableVpnServerStatuses.Contains(_vpnConnectionStateService.VpnStatus))
        {
            StopVpn();
        }
    }
}
