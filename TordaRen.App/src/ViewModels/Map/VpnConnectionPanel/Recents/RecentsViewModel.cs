/*
 * Maintains up to five recent connection entries, backed by the city codes stored in app settings.
 * On startup, and when the server list changes, it rebuilds the visible list from the stored
 * codes. On each Connected message it first moves that city to the front of the stored list. Every
 * change to Recents is posted through UiThreadDispatcher.
 */
using System.Collections.ObjectModel;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.App.ViewModels.Map.VpnConnectionPanel.Recents;

public sealed class RecentsViewModel(
    IVpnServerProvider vpnServerProvider,
    IAppSettings appSettings,
    IVpnConnectionManager vpnConnectionManager,
    IFavoriteServersService favoriteServersService)
    : ObservableObject, IAfterStartup,
        IRecipient<VpnConnectionChangedMessage>,
        IRecipient<VpnServerFavoriteStatusChangedMessage>,
        IRecipient<VpnServersChangedMessage>
{
    private const int MaxRecents = 5;

    public ObservableCollection<RecentViewModel> Recents { get; } = [];

    public Task OnAfterStartup()
    {
        UiThreadDispatcher.Post(SyncRecentsWithStoredCodes);
        return Task.CompletedTask;
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        var connectionCountry = message.ConnectionCountry;
        // A message without a country leaves both the stored codes and the statuses unchanged.
        if (connectionCountry is null)
            return;

        UiThreadDispatcher.Post(() =>
        {
            if (message.Status == VpnConnectionStatus.Connected)
            {
                // Example: with [A, B, C, D, E] stored, connecting to C gives [C, A, B, D, E],
                // while connecting to a new city F gives [F, A, B, C, D] and drops the oldest.
                appSettings.RecentServers = [connectionCountry.CityCode, ..appSettings.RecentServers
                    .Where(c => c != connectionCountry.CityCode)
                    .Take(MaxRecents - 1)];

                SyncRecentsWithStoredCodes();
            }

            // Runs after the sync so that newly created entries also get a status: the message's
            // city gets the message status, and every other entry gets Disconnected.
            foreach (var recent in Recents)
                recent.ConnectionStatus = recent.ConnectionCountry.CityCode == connectionCountry.CityCode
                    ? message.Status
                    : VpnConnectionStatus.Disconnected;
        });
    }

    public void Receive(VpnServerFavoriteStatusChangedMessage message) =>
        UiThreadDispatcher.Post(() =>
        {
            foreach (var recent in Recents)
                if (recent.ConnectionCountry.CityCode == message.CityCode)
                    recent.IsFavorite = message.IsFavorite;
        });


    public void Receive(VpnServersChangedMessage message) => UiThreadDispatcher.Post(SyncRecentsWithStoredCodes);

    private void SyncRecentsWithStoredCodes()
    {
        var recents = new List<RecentViewModel>(MaxRecents);

        foreach (var cityCode in GetStoredCodes())
        {
            // Codes whose city is not among the current public servers are skipped, so the list
            // can be shorter than the stored count.
            var server = vpnServerProvider.PublicServers.FirstOrDefault(s => s.CityCode == cityCode);
            if (server is null)
                continue;

            // An existing entry for the same city is reused, so it keeps its current status and
            // favorite flag.
            recents.Add(Recents.FirstOrDefault(r => r.ConnectionCountry.CityCode == cityCode)
                        ?? RecentViewModel.Create(vpnConnectionManager, favoriteServersService,
                            server.ConnectionCountry));
        }

        // Skip update if result is the same
        if (Recents.SequenceEqual(recents))
            return;

        Recents.Clear();
        foreach (var recent in recents)
            Recents.Add(recent);
    }

    private IEnumerable<string> GetStoredCodes() => appSettings.RecentServers
        .Distinct()
        .Take(MaxRecents);
}
