using TordaRen.Contract.Entities.Connection;
using TordaRen.Core.Interfaces.VPN;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.States;

/// <summary>
/// Not connected: smart connect picks the best server.
/// </summary>
public sealed partial class VpnConnectionStateDisconnectedViewModel(IVpnConnectionManager vpnConnectionManager)
    : VpnConnectionStateViewModelBase
{
    [RelayCommand]
    private Task SmartConnect() => vpnConnectionManager.Connect(new ConnectParameters.Smart());
}
