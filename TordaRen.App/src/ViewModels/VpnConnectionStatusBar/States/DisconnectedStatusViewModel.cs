using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.VPN;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.VpnConnectionStatusBar.States;

/// <summary>
/// Not protected: shows the address the internet sees and offers a smart connect.
/// </summary>
public sealed partial class DisconnectedStatusViewModel(IVpnConnectionManager vpnConnectionManager)
    : StatusBarStateViewModelBase, IRecipient<ClientIPUpdatedMessage>
{
    [ObservableProperty]
    public partial string? IpAddress { get; private set; }

    public void Receive(ClientIPUpdatedMessage message) => IpAddress = message.IPAddress;

    [RelayCommand]
    private Task Connect() => vpnConnectionManager.Connect(new ConnectParameters.Smart());
}
