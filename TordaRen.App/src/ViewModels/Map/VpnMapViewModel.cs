/*
 * Keeps the map's list of per-city server items in step with the server provider and tracks which
 * item belongs to the city of the current connection. Server list changes trigger LoadServers,
 * which reconciles the list in place: it removes vanished cities, refreshes the remaining ones,
 * appends new ones, then drops a connection marker whose city is gone. A server selection request
 * becomes a disconnect, resume or connect call, depending on the status carried in the message.
 * Connection change messages move or clear the marker.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TordaRen.App.Core.Map;
using TordaRen.App.Helpers;
using TordaRen.App.Messages.Map;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Interfaces.VPN.Handlers;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.ViewModels.Map;

public sealed partial class VpnMapViewModel(
    IVpnServerProvider vpnServerProvider,
    IVpnConnectionManager vpnManager,
    IMapVisualProvider mapVisualProvider,
    IVpnConnectionDisconnectHandler vpnConnectionDisconnectHandler,
    IPauseConnectionService pauseConnectionService,
    IMessenger messenger,
    ILogger<VpnMapViewModel> logger
) : ObservableObject,
    IAfterInit,
    IRecipient<ServerSelectionRequestMessage>,
    IRecipient<VpnConnectionChangedMessage>,
    IRecipient<VpnServersChangedMessage>,
    IRecipient<MapChangedMessage>
{
    [ObservableProperty]
    public partial MapVisual Map { get; private set; }

    /// <summary>
    /// Holds at most one item per city code and is updated in place by LoadServers rather than
    /// being replaced.
    /// </summary>
    public ObservableRangeCollection<VpnMapServerViewModel> Servers { get; set; } = [];

    /// <summary>
    /// Set while connecting, connected, reconnecting or paused to the item whose city matches the
    /// connection; null otherwise or when no item matches.
    /// </summary>
    [ObservableProperty]
    public partial VpnMapServerViewModel? ConnectingVpnMapItem { get; private set; }

    public Task OnAfterInit()
    {
        Map = mapVisualProvider.Current;
        LoadServers();
        return Task.CompletedTask;
    }

    public void Receive(VpnServersChangedMessage message)
    {
        LoadServers();
    }

    public void Receive(MapChangedMessage message)
    {
        Map = mapVisualProvider.Current;
    }

    /// <summary>
    /// The connect, disconnect and resume calls are not awaited; each task is handed to SafeIgnore
    /// with the logger, so the handler returns at once.
    /// </summary>
    public void Receive(ServerSelectionRequestMessage message)
    {
        // Already connecting, cancel attempts not allowed
        switch (ConnectingVpnMapItem?.ConnectionStatus)
        {
            case VpnConnectionStatus.Connecting:
            case VpnConnectionStatus.Reconnecting:
                return;
        }

        // Any other status, such as Connecting or Disconnecting, leaves the request unhandled.
        switch (message.ConnectionStatus)
        {
            case VpnConnectionStatus.Connected:
                vpnConnectionDisconnectHandler.Disconnect().SafeIgnore(logger);
                break;

            case VpnConnectionStatus.Paused:
                pauseConnectionService.ResumeConnection().SafeIgnore(logger);
                break;

            case VpnConnectionStatus.Disconnected:
                vpnManager.Connect(new ConnectParameters.City(message.Server.CityCode)).SafeIgnore(logger);
                break;
        }
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        // When disconnected, no city
        if (message.ConnectionCountry?.CityCode is null || message.Status is VpnConnectionStatus.Disconnected or VpnConnectionStatus.Disconnecting)
        {
            ConnectingVpnMapItem = null;
            return;
        }

        if (message.Status is VpnConnectionStatus.Connecting or VpnConnectionStatus.Connected or VpnConnectionStatus.Reconnecting or VpnConnectionStatus.Paused)
        {
            // Yields null if no item exists yet for that city, for example before the servers have
            // loaded.
            ConnectingVpnMapItem = Servers.FirstOrDefault(x => x.Server.CityCode == message.ConnectionCountry.CityCode);
        }
    }

    [RelayCommand]
    private void Loaded()
    {
        messenger.SendOnBackgroundThread(new MainContentLoadedMessage());
    }

    private void LoadServers()
    {
        var publicServers = vpnServerProvider.PublicServers;

        // Dictionary keyed by city code, built once for O(1) lookups during sync.
        var incomingByCity =
            publicServers.DistinctBy(x => x.CityCode).ToDictionary(x => x.CityCode, x => x);

        // Removal must run first: afterwards every remaining item's city is a key in the
        // dictionary, which the indexer in RefreshExistingServers relies on.
        RemoveDeletedServers(incomingByCity);
        var presentCityCodes = RefreshExistingServers(incomingByCity);
        AddNewServers(publicServers, presentCityCodes);
        RemoveInvalidConnectingMarker(incomingByCity);
    }

    private void RemoveDeletedServers(IReadOnlyDictionary<string, VpnServer> incomingByCity)
    {
        // Walking backwards keeps RemoveAt from shifting the indices that are still to be visited.
        for (var i = Servers.Count - 1; i >= 0; i--)
        {
            if (incomingByCity.ContainsKey(Servers[i].Server.CityCode))
            {
                // Exists, skip
                continue;
            }

            // Not exists, remove
            Servers[i].Unsubscribe();
            Servers.RemoveAt(i);
        }
    }

    private HashSet<string> RefreshExistingServers(IReadOnlyDictionary<string, VpnServer> incomingByCity)
    {
        var presentCityCodes = new HashSet<string>();

        foreach (var server in Servers)
        {
            // Already exists, refresh
            presentCityCodes.Add(server.Server.CityCode);
            server.UpdateServer(incomingByCity[server.Server.CityCode]);
        }

        return presentCityCodes;
    }

    private void AddNewServers(IEnumerable<VpnServer> publicServers, HashSet<string> presentCityCodes)
    {
        foreach (var incomingServer in publicServers)
        {
            // HashSet.Add returns false for cities already in the list and for repeats earlier in
            // this loop. For example, with two incoming servers for one new city, only the first
            // is added, matching the dictionary's choice.
            if (!presentCityCodes.Add(incomingServer.CityCode))
            {
                // Already exists, skip
                continue;
            }

            Servers.Add(VpnMapServers.ToMapServerViewModel(incomingServer, messenger));
        }
    }

    private void RemoveInvalidConnectingMarker(IReadOnlyDictionary<string, VpnServer> incomingByCity)
    {
        var connectingItem = ConnectingVpnMapItem;

        // The marker's item was already removed and unsubscribed above if its city disappeared, so
        // the marker is cleared rather than left pointing at it.
        if (connectingItem is not null && !incomingByCity.ContainsKey(connectingItem.Server.CityCode))
        {
            // No server found for connecting city code, clear connecting item
            ConnectingVpnMapItem = null;
        }
    }
}
