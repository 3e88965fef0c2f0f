using TordaRen.Contract.Messages;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Tray;

/// <summary>
/// The notification-area icon: whether the VPN is connected (for its picture and tooltip), and its
/// popup.
/// </summary>
public sealed partial class TrayIconViewModel(TrayPopupViewModel trayPopup)
    : ObservableObject, IRecipient<VpnConnectionChangedMessage>
{
    public TrayPopupViewModel TrayPopup { get; } = trayPopup;

    [ObservableProperty]
    public partial bool IsConnected { get; private set; }

    public void Receive(VpnConnectionChangedMessage message) => IsConnected = message.Status == VpnConnectionStatus.Connected;
}
