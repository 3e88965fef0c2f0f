using TordaRen.Core.Interfaces.VPN.Handlers;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.States;

/// <summary>
/// Credentials for the location shown are being fetched from the backend; the attempt can be cancelled.
/// </summary>
public sealed partial class VpnConnectionStateGettingCredentialsViewModel(IVpnConnectionCancelHandler cancelHandler)
    : VpnConnectionStateViewModelBase
{
    [RelayCommand]
    private Task Cancel() => cancelHandler.Cancel();
}
