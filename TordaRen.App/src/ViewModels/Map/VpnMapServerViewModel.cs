using System.Windows;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Map;

/// <summary>
/// A city's marker on the map: where it sits on the map before zoom, the connection status of
/// that city, and a click that asks VpnMapViewModel to connect, resume or disconnect.
/// </summary>
public sealed partial class VpnMapServerViewModel : ObservableObject, IRecipient<VpnConnectionChangedMessage>
{
    private readonly IMessenger _messenger;

    public VpnMapServerViewModel(VpnServer server, Point offset, IMessenger messenger)
    {
        Server = server;
        Offset = offset;
        _messenger = messenger;
        _messenger.Register(this);
    }

    [ObservableProperty]
    public partial VpnServer Server { get; private set; }

    [ObservableProperty]
    public partial Point Offset { get; private set; }

    [ObservableProperty]
    public partial VpnConnectionStatus ConnectionStatus { get; private set; }

    public void UpdateServer(VpnServer server)
    {
        Server = server;
        Offset = VpnMapServers.ToMapOffset(server.Coordinates);
    }

    public void Unsubscribe() => _messenger.UnregisterAll(this);

    public void Receive(VpnConnectionChangedMessage message)
    {
        // Only the marker of the city the connection is for shows its status; the others are
        // disconnected.
        ConnectionStatus = message.ConnectionCountry?.CityCode == Server.CityCode
            ? message.Status
            : VpnConnectionStatus.Disconnected;
    }

    [RelayCommand]
    private void Select() => _messenger.Send(new ServerSelectionRequestMessage(Server, ConnectionStatus));
}
