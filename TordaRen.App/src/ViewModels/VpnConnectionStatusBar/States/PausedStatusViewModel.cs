using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.VPN.Handlers;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.VpnConnectionStatusBar.States;

/// <summary>
/// The connection is paused: resume it now, or disconnect.
/// </summary>
public sealed partial class PausedStatusViewModel(
    IPauseConnectionService pauseConnectionService,
    IVpnConnectionDisconnectHandler disconnectHandler) : StatusBarStateViewModelBase
{
    [RelayCommand]
    private Task Resume() => pauseConnectionService.ResumeConnection();

    [RelayCommand]
    private Task Disconnect() => disconnectHandler.Disconnect();
}
