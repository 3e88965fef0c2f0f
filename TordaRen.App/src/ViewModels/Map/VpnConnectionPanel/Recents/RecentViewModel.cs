/*
 * Represents one entry of the recent connections list. It holds a connection country, that
 * country's connection status and its favorite flag, and offers commands to connect to that city
 * and to toggle its favorite status.
 */
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Entities.Server;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.Recents;

public sealed partial class RecentViewModel(
    IVpnConnectionManager vpnConnectionManager,
    IFavoriteServersService favoriteServersService)
    : ObservableObject
{
    public required ConnectionCountry ConnectionCountry { get; init; }

    [ObservableProperty]
    public partial VpnConnectionStatus ConnectionStatus { get; set; }

    [ObservableProperty]
    public partial bool IsFavorite { get; set; }

    /// <summary>
    /// Reads the favorite flag once, at creation. Toggling only calls the service, so later changes
    /// reach IsFavorite when RecentsViewModel sets it on a favorite-status message.
    /// </summary>
    public static RecentViewModel Create(
        IVpnConnectionManager vpnConnectionManager,
        IFavoriteServersService favoriteServersService,
        ConnectionCountry connectionCountry) =>
        new(vpnConnectionManager, favoriteServersService)
        {
            ConnectionCountry = connectionCountry,
            IsFavorite = favoriteServersService.IsServerFavorite(connectionCountry.CityCode),
        };

    [RelayCommand]
    private async Task Connect() => await vpnConnectionManager.Connect(
        new ConnectParameters.City(ConnectionCountry.CityCode));

    [RelayCommand]
    private void ToggleFavoriteStatus() => favoriteServersService.ToggleServerFavoriteStatus(ConnectionCountry.CityCode);
}
