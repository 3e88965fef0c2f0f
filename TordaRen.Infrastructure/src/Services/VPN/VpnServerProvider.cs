using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.Messages;
using TordaRen.Contract.Response.Server;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Networking;
using TordaRen.Infrastructure.Constants;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN;

/// <summary>
/// Provides VPN server locations with automatic reload on backend endpoint switch.
/// The immutable <see cref="Snapshot"/> is published via a volatile field so readers
/// never see a half-loaded list. Single-flight via AsyncLock prevents duplicate
/// server list requests during repeated reload requests.
/// </summary>
public sealed class VpnServerProvider(
    IWebApiService webApiService,
    IMessenger messenger,
    ILogger<VpnServerProvider> logger) : IVpnServerProvider,
    IAfterInit,
    IAppEvent,
    IRecipient<BackendEndpointsReloadRequestedMessage>,
    IRecipient<NetworkConnectionStatusChangedMessage>
{
    private readonly AsyncLock _reloadLock = new();
    private int _reloadRequested;
    private volatile Snapshot _servers = new(Array.Empty<VpnServer>(),
        Array.Empty<VpnServer>(),
        Array.Empty<VpnServer>());

    private readonly FailedLoadRetryGate _retryGate = new("VPN servers", logger);

    int IAppEvent.Weight => 2;

    public IReadOnlyList<VpnServer> AllServers => _servers.All;

    public IReadOnlyList<VpnServer> PublicServers => _servers.Public;

    public IReadOnlyList<VpnServer> SortedByLocationPublicServers => _servers.Sorted;

    public Task OnAfterInit()
    {
        return ReloadAvailableServersAsync();
    }

    public void Receive(BackendEndpointsReloadRequestedMessage message)
    {
        // Fire-and-forget because message handlers are synchronous; failures are logged, never
        // thrown to the sender.
        ReloadAvailableServersAsync().SafeIgnore(logger, LogLevel.Error);
    }

    public void Receive(NetworkConnectionStatusChangedMessage message)
    {
        // The gate decides whether this status change follows a failed load; without it every
        // network flap would refetch the list.
        if (_retryGate.ShouldRetryAfterConnectivityRestored(message.HasInternetAccess))
            ReloadAvailableServersAsync().SafeIgnore(logger, LogLevel.Error);
    }

    /// <summary>
    /// Loads available VPN server locations from the API.
    /// Single-flight: concurrent callers that lose the lock simply return; the in-flight
    /// load will publish a fresh snapshot on completion. This prevents parallel
    /// server list requests when several reloads are requested at once.
    /// </summary>
    private async Task ReloadAvailableServersAsync()
    {
        // TryLockAsync yields null when another reload holds the lock; this caller then returns at
        // once instead of queuing, and the holder runs one more load for the request it left
        // pending, so a burst of reload messages costs at most one extra request.
        Interlocked.Exchange(ref _reloadRequested, 1);
        while (Volatile.Read(ref _reloadRequested) == 1)
        {
            using var _ = await _reloadLock.TryLockAsync();
            if (_ is null)
                return;
            if (Interlocked.Exchange(ref _reloadRequested, 0) == 0)
                continue;

            try
            {
                // ConfigureAwait(false) means the snapshot swap and the change message can run on a
                // pool thread; readers rely on the volatile field, not on the UI thread.
                var servers = await webApiService.GetVpnServers().ConfigureAwait(false);
                UpdateServers(MapToServers(servers));
                _retryGate.RecordLoadOutcome(true);
                logger.LogInformation("Loaded {Count} VPN servers ({PublicCount} public)", AllServers.Count, PublicServers.Count);
            }
            catch (Exception ex)
            {
                // Only a failed load arms the retry gate, so a later connectivity change can trigger
                // one more reload.
                _retryGate.RecordLoadOutcome(false);
                logger.LogError(ex, "Failed to load VPN servers, will retry when connectivity returns");
            }
        }
    }

    /// <summary>
    /// Maps API response to internal servers list.
    /// </summary>
    private static VpnServer[] MapToServers(List<VpnServerDto> vpnServerDtos)
    {
        return vpnServerDtos.Select(dto => new VpnServer
        {
            ConnectionCountry = new ConnectionCountry
            {
                Country = dto.Country,
                CountryCode = dto.CountryCode,
                City = dto.City,
                CityCode = dto.CityCode
            },
            Coordinates = dto.Coordinates,
            ApiGateways = dto.ApiGateways,
            IsPrivate = dto.IsPrivate
        }).ToArray();
    }

    private void UpdateServers(IReadOnlyList<VpnServer> allServers)
    {
        // The private filter runs before DistinctBy, so a private entry listed first for a
        // location does not hide a public entry for the same location.
        var publicServers = allServers
            .Where(s => !s.IsPrivate)
            .DistinctBy(x => x.ConnectionCountry)
            .ToArray();

        // Locations are ordered by geography weight, then country, then city, so entries with
        // equal weight stay alphabetical.
        var sortedByLocationPublicServers = publicServers
            .OrderBy(x => GeographyConfig.GetWeight(x.ConnectionCountry.CountryCode))
            .ThenBy(x => x.ConnectionCountry.Country)
            .ThenBy(x => x.ConnectionCountry.City)
            .ToList();

        // All three lists are built first and published as one reference, so readers never pair a
        // new public list with an old sorted one.
        _servers = new Snapshot(allServers, publicServers, sortedByLocationPublicServers);
        // The change message is sent only after the new snapshot is visible, so handlers read
        // fresh data.
        messenger.SendOnBackgroundThread(new VpnServersChangedMessage());
    }

    /// <summary>
    /// Immutable view of the available servers. Public collections are read from a
    /// single <see cref="_servers"/> reference under volatile semantics — readers
    /// either see the old snapshot or the new one, never a mix.
    /// </summary>
    private sealed record Snapshot(
        IReadOnlyList<VpnServer> All,
        IReadOnlyList<VpnServer> Public,
        IReadOnlyList<VpnServer> Sorted);
}
