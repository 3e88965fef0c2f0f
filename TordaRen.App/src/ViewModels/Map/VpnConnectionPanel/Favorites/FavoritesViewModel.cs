/*
 * Keeps the favorites list of the VPN connection panel. On init, and whenever the server list
 * changes, it rebuilds the entries from the public servers whose city codes are among the stored
 * favorites. Favorite-status messages add or remove one entry, and connection messages update each
 * entry's status. Each entry is a CountryServersViewModel that wraps a single server. The last
 * connection city and status are cached so that entries created later start with the right status.
 */
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.Favorites;

public sealed class FavoritesViewModel(IVpnServerProvider vpnServerProvider, IAppSettings appSettings)
    : ObservableObject, IAfterInit, IRecipient<VpnServerFavoriteStatusChangedMessage>,
        IRecipient<VpnConnectionChangedMessage>, IRecipient<VpnServersChangedMessage>
{
    private IReadOnlyList<VpnServer> _servers = [];

    private List<CountryServersViewModel> _favorites = [];

    private VpnConnectionStatus _vpnConnectionStatus;

    private string? _currentCityCode;

    /// <summary>
    /// Sorted by country name on every read; raising PropertyChanged for it makes the view read it
    /// again.
    /// </summary>
    public IEnumerable<CountryServersViewModel> SortedFavorites => _favorites.OrderBy(s => s.Country);

    public Task OnAfterInit()
    {
        LoadServers();
        return Task.CompletedTask;
    }

    public void Receive(VpnServersChangedMessage message) => LoadServers();

    private void LoadServers()
    {
        // This snapshot is also used to look up the city named in a favorite-status message.
        _servers = vpnServerProvider.PublicServers.ToArray();

        // The old entries are disposed before the list is replaced, because none of them are
        // reused.
        foreach (var server in _favorites)
            server.Dispose();

        _favorites = _servers
            .Where(x => appSettings.FavoriteServers.Contains(x.CityCode))
            .Select(GetFavoritesViewModel)
            .ToList();

        OnPropertyChanged(nameof(SortedFavorites));
    }

    public void Receive(VpnServerFavoriteStatusChangedMessage message)
    {
        // Messages for cities not found in the current server snapshot are ignored.
        var server = _servers.FirstOrDefault(x => x.CityCode == message.CityCode);
        if (server is null)
            return;

        // Add to favorites if just added
        if (message.IsFavorite)
            _favorites.Add(GetFavoritesViewModel(server));
        else
        {
            // Remove from favorites if just removed
            var countryServers =
                _favorites.FirstOrDefault(x => x.Servers.Any(s => s.IsSameCity(message.CityCode)));
            // There is nothing to remove when no entry holds this city.
            if (countryServers is null)
                return;

            _favorites.Remove(countryServers);
            countryServers.Dispose();
        }

        OnPropertyChanged(nameof(SortedFavorites));
    }

    private CountryServersViewModel GetFavoritesViewModel(VpnServer server) => new()
    {
        Country = server.ConnectionCountry.Country,
        CountryCode = server.ConnectionCountry.CountryCode,
        Servers =
        [
            new VpnServerViewModel(server)
            {
                IsFavorite = true,
                ConnectionStatus = GetServerConnectionStatus(server),
            },
        ],
    };

    public void Receive(VpnConnectionChangedMessage message)
    {
        // Cached so that entries added after this message get the same status. For example, after
        // Connected for city A, a favorite added for A starts as Connected and any other city
        // starts as Disconnected.
        _currentCityCode = message.ConnectionCountry?.CityCode;
        _vpnConnectionStatus = message.Status;
        UpdateServersVisualConnectionState(message.ConnectionCountry?.CityCode, _vpnConnectionStatus);
    }

    private void UpdateServersVisualConnectionState(string? cityCode, VpnConnectionStatus status)
    {
        var connectedServerViewModels = _favorites.SelectMany(x => x.Servers);
        foreach (var serverViewModel in connectedServerViewModels)
        {
            // Only entries for the message's city get its status; all others are reset to
            // Disconnected.
            serverViewModel.ConnectionStatus = serverViewModel.IsSameCity(cityCode)
                ? status
                : VpnConnectionStatus.Disconnected;
        }
    }

    private VpnConnectionStatus GetServerConnectionStatus(VpnServer cityCode) =>
        cityCode.CityCode == _currentCityCode ? _vpnConnectionStatus : VpnConnectionStatus.Disconnected;
}
