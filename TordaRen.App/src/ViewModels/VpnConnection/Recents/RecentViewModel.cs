/*
 * Represents one recent-server entry for a view. Its two commands pass the entry's city code
 * either to the VPN connection manager as a manual connect request, with the cancellation
 * service's token, or to the favorites service to flip its favorite state. The status, favorite
 * and pause values are declared here, but this class's own methods never set them.
 */
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.VPN;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using TordaRen.VPN.Contract.Entities;
using TordaRen.VPN.Contract.Enums;
using CallerConnectType = TordaRen.VPN.Contract.Enums.CallerConnectType;
using ConnectionCountry = TordaRen.Contract.Entities.Server.ConnectionCountry;
using TordaRen.Contract.Entities.Server;

namespace TordaRen.App.ViewModels.VpnConnection.Recents;

public sealed partial class RecentViewModel : ObservableObject
{
    private readonly IVpnConnectionManager _vpnConnectionManager;
    private readonly ICancellationService _cancellationService;
    private readonly IFavoriteServersService _favoriteServersService;

    /// <summary>
    /// Must be given at creation and can't change afterwards. Both commands read its CityCode.
    /// </summary>
    public required ConnectionCountry ConnectionCountry { get; init; }

    /// <summary>
    /// The toolkit generates public change-notifying properties from these fields.
    /// </summary>
    [ObservableProperty] private VpnConnectionStatus connectionStatus;
    [ObservableProperty] private bool isFavorite;
    [ObservableProperty] private bool isPaused;

    public RecentViewModel(
        IVpnConnectionManager vpnConnectionManager,
        ICancellationService cancellationService,
        IFavoriteServersService favoriteServersService)
    {
        _vpnConnectionManager = vpnConnectionManager;
        _cancellationService = cancellationService;
        _favoriteServersService = favoriteServersService;
    }

    /// <summary>
    /// The toolkit generates an async ConnectCommand from this method.
    /// </summary>
    [RelayCommand]
    private async Task Connect()
    {
        await _vpnConnectionManager.Connect(
            new ConnectParameters(CallerConnectType.Manual, ConnectionCountry.CityCode),
            _cancellationService.Token);
    }

    [RelayCommand]
    private void ToggleFavoriteStatus()
    {
        // This call doesn't update IsFavorite on this instance.
        _favoriteServersService.ToggleServerFavoriteStatus(ConnectionCountry.CityCode);
    }
}
