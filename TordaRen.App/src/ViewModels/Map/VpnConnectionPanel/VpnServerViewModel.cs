using TordaRen.Contract.Entities.Server;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel;

/// <summary>
/// One city in a server list: its location, whether it is a favourite, and the connection status
/// the list last gave it.
/// </summary>
public sealed partial class VpnServerViewModel(VpnServer server) : ObservableObject
{
    public VpnServer Server { get; } = server;

    public ConnectionCountry ConnectionCountry => Server.ConnectionCountry;

    [ObservableProperty]
    public partial bool IsFavorite { get; set; }

    [ObservableProperty]
    public partial VpnConnectionStatus ConnectionStatus { get; set; }

    public bool IsSameCity(string? cityCode) => cityCode is not null && Server.CityCode == cityCode;
}
