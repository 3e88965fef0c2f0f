using TordaRen.Core.Interfaces.VPN.Handlers;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.States;

/// <summary>
/// The tunnel to the location shown is being made; the attempt can be cancelled.
/// </summary>
public sealed partial class VpnConnectionStateConnectingViewModel(IVpnConnectionCancelHandler cancelHandler)
    : VpnConnectionStateViewModelBase
{
    [RelayCommand]
    private Task Cancel() => cancelHandler.Cancel();
}
