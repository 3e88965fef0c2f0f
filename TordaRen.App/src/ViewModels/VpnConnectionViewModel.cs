using TordaRen.App.ViewModels.Base;
using TordaRen.App.ViewModels.Map.VpnConnectionPanel;
using TordaRen.App.ViewModels.Map.VpnConnectionPanel.States;
using TordaRen.App.ViewModels.Subscription;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels;

/// <summary>
/// The map screen's side bar: the subscription alert and the server list, under the connection state that fits the sign-in,
/// the subscription and the last connection status. Until told otherwise the user counts as signed
/// out and subscribed.
/// </summary>
public sealed class VpnConnectionViewModel(
    VpnConnectionPanelViewModel panel,
    VpnConnectionStateDisconnectedViewModel disconnected,
    VpnConnectionStateConnectingViewModel connecting,
    VpnConnectionStateGettingCredentialsViewModel gettingCredentials,
    VpnConnectionStateConnectedViewModel connected,
    VpnConnectionStatePausedViewModel paused,
    VpnConnectionStateUnauthorizedViewModel unauthorized,
    VpnConnectionStateSubscriptionViewModel subscription,
    SubscriptionNotificationAlertViewModel subscriptionAlert)
    : SingleItemHostViewModelBase,
        IRecipient<VpnConnectionChangedMessage>,
        IRecipient<UserAuthStateChangedMessage>,
        IRecipient<SubscriptionStatusChangedMessage>
{
    private VpnConnectionStatus _status = VpnConnectionStatus.Disconnected;
    private ConnectionCountry? _connectionCountry;
    private bool _isLoggedIn;
    private bool _hasSubscription = true;

    public VpnConnectionPanelViewModel Panel { get; } = panel;

    public SubscriptionNotificationAlertViewModel SubscriptionAlert { get; } = subscriptionAlert;

    protected override void OnActivated()
    {
        ShowState();
        base.OnActivated();
    }

    public void Receive(VpnConnectionChangedMessage message) => UiThreadDispatcher.Post(() =>
    {
        _status = message.Status;
        _connectionCountry = message.ConnectionCountry;
        ShowState();
    });

    public void Receive(UserAuthStateChangedMessage message) => UiThreadDispatcher.Post(() =>
    {
        _isLoggedIn = message.IsLoggedIn;
        ShowState();
    });

    public void Receive(SubscriptionStatusChangedMessage message) => UiThreadDispatcher.Post(() =>
    {
        _hasSubscription = message.HasSubscription;
        ShowState();
    });

    private void ShowState()
    {
        VpnConnectionStateViewModelBase state = _status switch
        {
            _ when !_isLoggedIn => unauthorized,
            VpnConnectionStatus.Connecting or VpnConnectionStatus.Requesting or VpnConnectionStatus.Reconnecting
                or VpnConnectionStatus.TimedOutReconnecting => connecting,
            VpnConnectionStatus.GettingCredentials => gettingCredentials,
            VpnConnectionStatus.Connected or VpnConnectionStatus.Degraded => connected,
            VpnConnectionStatus.Paused or VpnConnectionStatus.VpnPaused => paused,
            _ when !_hasSubscription => subscription,
            _ => disconnected,
        };

        state.CurrentConnectionCountry = _connectionCountry;
        SetItem(state);
    }
}
