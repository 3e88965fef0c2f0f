using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.VPN.Handlers;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.VpnConnectionStatusBar.States;

/// <summary>
/// Protected: the location connected to and the address the internet now sees; disconnect, or
/// pause for the minutes given.
/// </summary>
public sealed partial class ConnectedStatusViewModel(
    IVpnConnectionDisconnectHandler disconnectHandler,
    IPauseConnectionService pauseConnectionService)
    : StatusBarStateViewModelBase, IRecipient<VpnConnectionChangedMessage>, IRecipient<ClientIPUpdatedMessage>
{
    [ObservableProperty]
    public partial ConnectionCountry? ConnectionCountry { get; private set; }

    [ObservableProperty]
    public partial string? IpAddress { get; private set; }

    public void Receive(VpnConnectionChangedMessage message)
    {
        if (message.Status == VpnConnectionStatus.Connected)
            ConnectionCountry = message.ConnectionCountry;
    }

    public void Receive(ClientIPUpdatedMessage message) => IpAddress = message.IPAddress;

    [RelayCommand]
    private Task Disconnect() => disconnectHandler.Disconnect();

    [RelayCommand]
    private Task Pause(int minutes) => pauseConnectionService.PauseConnection(TimeSpan.FromMinutes(minutes));
}
