/*
 * Shows up to five recently connected servers, newest at the top, and persists their city codes in
 * settings oldest first. OnAfterStartup rebuilds the list from settings and the public server
 * list. After that, connection messages reorder and trim the collection and the stored codes
 * together, so both keep matching order. Pause and favorite messages only update flags on entries
 * already shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Lifecycle.Events;
using TordaRen.VPN.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.VpnConnection.Recents;

/// <summary>
/// ViewModel for the recently connected servers list.
/// </summary>
public sealed class RecentsViewModel : ObservableObject
    , IAfterStartup
    , IRecipient<VpnConnectionChangedMessage>
    , IRecipient<PauseStateChangedMessage>
    , IRecipient<VpnServerFavoriteStatusChangedMessage>
{
    private readonly IVpnServerProvider _vpnServerProvider;
    private readonly IAppSettings _appSettings;
    /// <summary>
    /// The connection, cancellation and favorite services are not used here directly but are handed
    /// to every RecentViewModel this class creates.
    /// </summary>
    private readonly IVpnConnectionManager _vpnConnectionManager;
    private readonly ICancellationService _cancellationService;
    private readonly IFavoriteServersService _favoriteServersService;

    /// <summary>
    /// The cap applies both when loading from settings and after each new connection.
    /// </summary>
    private const int MaxRecents = 5;

    public RecentsViewModel(
        IVpnServerProvider vpnServerProvider, 
        IAppSettings appSettings,
        IVpnConnectionManager vpnConnectionManager,
        ICancellationService cancellationService,
        IFavoriteServersService favoriteServersService)
    {
        _vpnServerProvider = vpnServerProvider;
        _appSettings = appSettings;
        _vpnConnectionManager = vpnConnectionManager;
        _cancellationService = cancellationService;
        _favoriteServersService = favoriteServersService;
        Recents = new ObservableCollection<RecentViewModel>();
    }

    /// <summary>
    /// Collection of recently connected servers.
    /// </summary>
    public ObservableCollection<RecentViewModel> Recents { get; }

    public async Task OnAfterStartup()
    {
        var servers = _vpnServerProvider.GetPublicServers();
        // RecentServers is stored oldest first, so TakeLast keeps the newest five distinct codes,
        // which are each inserted at the top so the newest shows first. Codes with no matching public server are skipped,
        // so fewer than five may show.
        foreach (var recentCode in _appSettings.RecentServers.Distinct().TakeLast(MaxRecents))
        {
            var server = servers.FirstOrDefault(s => s.ConnectionCountry.CityCode == recentCode);
            if (server != null)
            {
                // The favorite flag is read from settings once at load; later changes arrive
                // through the favorite message.
                Recents.Insert(0, new RecentViewModel(_vpnConnectionManager, _cancellationService, _favoriteServersService)
                {
                    ConnectionCountry = server.ConnectionCountry,
                    IsFavorite = _appSettings.FavoriteServers.Contains(recentCode)
                });
            }
        }
    }
    public void Receive(VpnConnectionChangedMessage message)
    {
        var vpnStatus = message.Status;
        // Only Connected and Disconnected affect the list; other statuses and messages without a
        // country are ignored.
        if (vpnStatus is VpnConnectionStatus.Disconnected or VpnConnectionStatus.Connected)
        {
            var connectionCountry = message.ConnectionCountry;
            if (connectionCountry != null)
            {
                var cityCode = connectionCountry.CityCode;
                var recentViewModel = Recents.FirstOrDefault(r => r.ConnectionCountry.CityCode == cityCode);
                if (vpnStatus == VpnConnectionStatus.Connected)
                {
                    var recentServers = _appSettings.RecentServers;

                    // An existing entry is removed from both the collection and the stored codes,
                    // so the server moves to the top instead of appearing twice.
                    if (recentViewModel != null)
                    {
                        Recents.Remove(recentViewModel);
                        // recentServers is reassigned from each Remove and Add result and written
                        // back to settings once, at the end.
                        recentServers = recentServers.Remove(cityCode);
                    }

                    Recents.Insert(0, new RecentViewModel(_vpnConnectionManager, _cancellationService, _favoriteServersService)
                    {
                        ConnectionCountry = connectionCountry,
                        ConnectionStatus = VpnConnectionStatus.Connected,
                        IsFavorite = _appSettings.FavoriteServers.Contains(cityCode)
                    });

                    // Appended at the end because settings keep codes oldest first, the reverse of
                    // the newest-on-top order of Recents.
                    recentServers = recentServers.Add(cityCode);

                    // One removal is enough because the list held at most five before this insert.
                    // Example: with A to E shown and A newest, connecting to F gives F, A, B, C, D
                    // and drops E from both places; reconnecting to C instead just moves C up and
                    // nothing is trimmed.
                    if (Recents.Count > MaxRecents)
                    {
                        var removedServer = Recents[^1];
                        Recents.Remove(removedServer);
                        recentServers = recentServers.Remove(removedServer.ConnectionCountry.CityCode);
                    }

                    _appSettings.RecentServers = recentServers;
                    return;
                }

                // Disconnected leaves the order untouched and only updates the matching entry's
                // status.
                if (recentViewModel != null)
                {
                    recentViewModel.ConnectionStatus = vpnStatus;
                }
            }
        }
    }
    public void Receive(PauseStateChangedMessage message)
    {
        foreach (var recentViewModel in Recents)
        {
            // Entries that are not currently Connected always end up unpaused.
            recentViewModel.IsPaused = message.IsPaused && recentViewModel.ConnectionStatus == VpnConnectionStatus.Connected;
        }
    }

    public void Receive(VpnServerFavoriteStatusChangedMessage message)
    {
        var recentViewModel = Recents?.FirstOrDefault(r => r.ConnectionCountry.CityCode == message.CityCode);
        if (recentViewModel == null)
            return;

        // Cities that are not in Recents are ignored.
        recentViewModel.IsFavorite = message.IsFavorite;
    }
}
