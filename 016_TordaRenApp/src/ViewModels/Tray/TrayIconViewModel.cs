using TordaRen.Contract.Messages;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Tray;

/// <summary>
/// The notification-area icon: whether the VPN is connected (for its picture and tooltip), its
/// popup, and a double click that brings the main window back.
/// </summary>
public sealed partial class TrayIconViewModel(TrayPopupViewModel trayPopup, IMessenger messenger)
    : ObservableObject, IRecipient<VpnConnectionChangedMessage>
{
    public TrayPopupViewModel TrayPopup { get; } = trayPopup;

    [ObservableProperty]
    public partial bool IsConnected { get; private set; }

    public void Receive(VpnConnectionChangedMessage message) => IsConnected = message.Status == VpnConnectionStatus.Connected;

    [RelayCommand]
    private void ShowShell() => messenger.Send(ShowShellMessage.Instance);
}
