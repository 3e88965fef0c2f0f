using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.VPN.Handlers;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.States;

/// <summary>
/// Connected to the location shown: disconnect, or pause for the minutes given.
/// </summary>
public sealed partial class VpnConnectionStateConnectedViewModel(
    IVpnConnectionDisconnectHandler disconnectHandler,
    IPauseConnectionService pauseConnectionService) : VpnConnectionStateViewModelBase
{
    [RelayCommand]
    private Task Disconnect() => disconnectHandler.Disconnect();

    [RelayCommand]
    private Task Pause(int minutes) => pauseConnectionService.PauseConnection(TimeSpan.FromMinutes(minutes));
}
