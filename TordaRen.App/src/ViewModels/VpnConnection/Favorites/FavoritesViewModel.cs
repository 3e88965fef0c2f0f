/*
 * Keeps a list of favorite VPN servers, built from the public server list and the favorite city
 * codes in settings, and keeps each entry's connection and pause state in step with messenger
 * messages. OnAfterInit must run first, since every handler looks servers up in _servers.
 * Connection messages store the current server and status, and that pair decides the status given
 * to favorites as they are built or added. Views read SortedFavorites, whose change notice is
 * raised only after a favorite is added or removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Lifecycle.Events;
using TordaRen.VPN.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.VpnConnection.Favorites;

public sealed class FavoritesViewModel : ObservableObject
    , IAfterInit
    , IRecipient<VpnServerFavoriteStatusChangedMessage>
    , IRecipient<VpnConnectionChangedMessage>
    , IRecipient<PauseStateChangedMessage>
{
    private readonly IVpnServerProvider _vpnServerProvider;
    private readonly IAppSettings _appSettings;
    /// <summary>
    /// Snapshot of public servers taken in OnAfterInit; every handler resolves city codes against
    /// it, so codes absent from it are ignored.
    /// </summary>
    private ImmutableArray<VpnServer> _servers;
    /// <summary>
    /// One CountryServersViewModel per favorite city, each holding exactly one server, so two
    /// favorite cities in the same country give two entries.
    /// </summary>
    private List<CountryServersViewModel> _favorites;
    /// <summary>
    /// Set together with _currentServer by the connection handler; GetServerConnectionStatus reads
    /// the two as a pair.
    /// </summary>
    private VpnConnectionStatus _vpnConnectionStatus;
    private VpnServer? _currentServer;

    public FavoritesViewModel(IVpnServerProvider vpnServerProvider, IAppSettings appSettings)
    {
        _vpnServerProvider = vpnServerProvider;
        _appSettings = appSettings;
        _favorites = [];
    }

    /// <summary>
    /// Sorted by Country on every read, so _favorites itself never has to be kept in order.
    /// </summary>
    public IEnumerable<CountryServersViewModel> SortedFavorites => _favorites.OrderBy(s => s.Country);

    public Task OnAfterInit()
    {
        _servers = _vpnServerProvider.GetPublicServers();

        // A server counts as a favorite when its city code is in settings; the anonymous
        // projection only carries the country fields alongside the server into the view model.
        _favorites = _servers
            .Where(x => _appSettings.FavoriteServers.Contains(x.ConnectionCountry.CityCode))
            .Select(x => new
            {
                x.ConnectionCountry.Country,
                x.ConnectionCountry.CountryCode,
                VpnServer = x,
            })
            .Select(x => new CountryServersViewModel
            {
                Country = x.Country,
                CountryCode = x.CountryCode,
                Servers =
                [
                    new VpnServerViewModel
                    {
                        // Status comes from the last connection message, so a favorite matching
                        // the current server starts with that status rather than Disconnected.
                        ConnectionCountry = x.VpnServer.ConnectionCountry,
                        IsFavorite = true,
                        ConnectionStatus = GetServerConnectionStatus(x.VpnServer.ConnectionCountry.CityCode),
                    },
                ],
            })
            .ToList();

        return Task.CompletedTask;
    }

    public void Receive(VpnServerFavoriteStatusChangedMessage message)
    {
        // City codes not found in the public server snapshot are dropped before the list is
        // touched.
        var server = _servers.FirstOrDefault(x => x.ConnectionCountry.CityCode == message.CityCode);
        if (server == null)
            return;

        if (message.IsFavorite)
        {
            // Status is looked up the same way as in OnAfterInit, so a newly favorited server that
            // is the current connection shows its live state.
            _favorites.Add(new CountryServersViewModel
            {
                Country = server.ConnectionCountry.Country,
                CountryCode = server.ConnectionCountry.CountryCode,
                Servers =
                [
                    MapToFavoriteServer(server, GetServerConnectionStatus(server.ConnectionCountry.CityCode))
                ],
            });
        }
        else
        {
            // Matching on both country code and city code removes only the entry that holds this
            // city.
            var favoriteCountry = _favorites
                .FirstOrDefault(x => x.CountryCode == server.ConnectionCountry.CountryCode &&
                                     x.Servers.Any(s => s.ConnectionCountry.CityCode == message.CityCode));

            if (favoriteCountry == null)
                return;

            _favorites.Remove(favoriteCountry);
        }

        // Status changes update the server view models directly; this notice covers only changes
        // to the set of favorites.
        OnPropertyChanged(nameof(SortedFavorites));
    }


    public void Receive(VpnConnectionChangedMessage message)
    {
        // A message with no city, or a city not in _servers, leaves _currentServer null, so later
        // GetServerConnectionStatus calls return Disconnected.
        _currentServer = message.ConnectionCountry?.CityCode != null
            ? _servers.FirstOrDefault(x => x.ConnectionCountry.CityCode == message.ConnectionCountry?.CityCode)
            : null;
        _vpnConnectionStatus = message.Status;
        // Server and status are stored before this update, so favorites added afterwards get the
        // same status.
        UpdateServersVisualConnectionState(message.ConnectionCountry?.CityCode, _vpnConnectionStatus);
    }

    public void Receive(PauseStateChangedMessage message)
    {
        foreach (var favoriteCountry in _favorites)
        {
            // Only countries whose status is Connected are marked paused; every other entry is
            // cleared, so an unpause resets all of them.
            favoriteCountry.IsPaused = message.IsPaused && favoriteCountry.ConnectionStatus == VpnConnectionStatus.Connected;
        }
    }

    private void UpdateServersVisualConnectionState(string? cityCode, VpnConnectionStatus status)
    {
        // Disconnected resets every favorite server whatever the city code; ToList gives ForEach a
        // list to run over.
        if (status == VpnConnectionStatus.Disconnected)
        {
            _favorites
                .SelectMany(x => x.Servers)
                .ToList()
                .ForEach(s => s.ConnectionStatus = VpnConnectionStatus.Disconnected);
        }
        else if (cityCode != null)
        {
            // For other statuses only the matching favorite server changes; if the city is not a
            // favorite nothing happens.
            var favoriteServer = _favorites
                .SelectMany(x => x.Servers)
                .FirstOrDefault(s => s.ConnectionCountry.CityCode == cityCode);
            if (favoriteServer == null)
                return;

            favoriteServer.ConnectionStatus = status;
        }
    }

    private VpnConnectionStatus GetServerConnectionStatus(string? cityCode)
    {
        // Example: after a Connecting message for city X, asking for X returns Connecting and any
        // other code returns Disconnected; a null code is Disconnected even when no server is
        // current.
        return cityCode != null && cityCode == _currentServer?.ConnectionCountry.CityCode ? _vpnConnectionStatus : VpnConnectionStatus.Disconnected;
    }

    /// <summary>
    /// Builds the view model for a newly added favorite; the status defaults to Disconnected when
    /// the caller gives none.
    /// </summary>
    private static VpnServerViewModel MapToFavoriteServer(VpnServer vpnServer, VpnConnectionStatus status = VpnConnectionStatus.Disconnected)
    {
        return new VpnServerViewModel
        {
            ConnectionCountry = vpnServer.ConnectionCountry,
            IsFavorite = true,
            ConnectionStatus = status
        };
    }
}
