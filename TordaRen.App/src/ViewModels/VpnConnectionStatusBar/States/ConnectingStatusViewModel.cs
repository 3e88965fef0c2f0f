using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.VPN.Handlers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.VpnConnectionStatusBar.States;

/// <summary>
/// A connection is being made (to the location shown, once known); it can be cancelled.
/// </summary>
public sealed partial class ConnectingStatusViewModel(IVpnConnectionCancelHandler cancelHandler)
    : StatusBarStateViewModelBase, IRecipient<VpnConnectionChangedMessage>
{
    [ObservableProperty]
    public partial ConnectionCountry? ConnectionCountry { get; private set; }

    public void Receive(VpnConnectionChangedMessage message) => ConnectionCountry = message.ConnectionCountry;

    [RelayCommand]
    private Task Cancel() => cancelHandler.Cancel();
}
