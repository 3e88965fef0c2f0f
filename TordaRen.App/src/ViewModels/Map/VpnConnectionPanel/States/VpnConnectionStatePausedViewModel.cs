using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.VPN.Handlers;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.States;

/// <summary>
/// The connection to the location shown is paused: resume it, or disconnect.
/// </summary>
public sealed partial class VpnConnectionStatePausedViewModel(
    IPauseConnectionService pauseConnectionService,
    IVpnConnectionDisconnectHandler disconnectHandler) : VpnConnectionStateViewModelBase
{
    [RelayCommand]
    private Task Resume() => pauseConnectionService.ResumeConnection();

    [RelayCommand]
    private Task Disconnect() => disconnectHandler.Disconnect();
}
