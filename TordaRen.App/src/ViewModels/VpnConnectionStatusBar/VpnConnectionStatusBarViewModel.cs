using TordaRen.App.ViewModels.Base;
using TordaRen.App.ViewModels.VpnConnectionStatusBar.States;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Messages;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.VpnConnectionStatusBar;

/// <summary>
/// Shows the status bar state for the last connection status and network status received: offline
/// only while disconnected without internet access.
/// </summary>
public sealed class VpnConnectionStatusBarViewModel(
    DisconnectedStatusViewModel disconnected,
    ConnectingStatusViewModel connecting,
    ConnectedStatusViewModel connected,
    OfflineStatusViewModel offline,
    PausedStatusViewModel paused,
    CancellingConnectionStatusViewModel cancelling,
    DisconnectingStatusViewModel disconnecting)
    : SingleItemHostViewModelBase,
        IRecipient<VpnConnectionChangedMessage>,
        IRecipient<NetworkConnectionStatusChangedMessage>
{
    private VpnConnectionStatus _status = VpnConnectionStatus.Disconnected;
    private bool _hasInternetAccess = true;

    protected override void OnActivated()
    {
        SetItem(SelectState());
        base.OnActivated();
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        UiThreadDispatcher.Post(() =>
        {
            _status = message.Status;
            SetItem(SelectState());
        });
    }

    public void Receive(NetworkConnectionStatusChangedMessage message)
    {
        UiThreadDispatcher.Post(() =>
        {
            _hasInternetAccess = message.HasInternetAccess;
            SetItem(SelectState());
        });
    }

    private StatusBarStateViewModelBase SelectState() => _status switch
    {
        VpnConnectionStatus.Connecting or VpnConnectionStatus.GettingCredentials or VpnConnectionStatus.Requesting
            or VpnConnectionStatus.Reconnecting or VpnConnectionStatus.TimedOutReconnecting => connecting,
        VpnConnectionStatus.Connected or VpnConnectionStatus.Degraded => connected,
        VpnConnectionStatus.Paused or VpnConnectionStatus.VpnPaused => paused,
        VpnConnectionStatus.CancellingConnection or VpnConnectionStatus.Cancelling => cancelling,
        VpnConnectionStatus.Disconnecting => disconnecting,
        _ => _hasInternetAccess ? disconnected : offline,
    };
}
