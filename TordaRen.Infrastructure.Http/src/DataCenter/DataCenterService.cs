/*
 * Keeps the list of API gateway addresses fetched from the web API and a current index into it,
 * falling back to the configured anycast address while the list is empty. The list is reloaded
 * after app init, on a reload message, and on a connectivity change when the retry gate allows it
 * after a failed load. MoveToNextGateway rotates through the list, and listeners learn of reloads
 * and rotations through the two events. When the VPN connects, a DNS warm-up starts for the
 * anycast host and the current gateway.
 */
using TordaRen.Contract.Messages;
using TordaRen.Common.Extensions;
using TordaRen.Common.Network;
using TordaRen.Core.Interfaces.Configuration;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Networking;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRen.Infrastructure.Http.DataCenter;

public sealed class DataCenterService : IDataCenterService, IAfterInit, IRecipient<BackendEndpointsReloadRequestedMessage>,
    IRecipient<NetworkConnectionStatusChangedMessage>, IRecipient<VpnConnectionChangedMessage>
{
    private readonly IAppConfiguration _appConfig;
    private readonly IWebApiService _webApiService;
    private readonly ILogger<DataCenterService> _logger;
    private const int DefaultCurrentGatewayIndex = 0;
    private readonly TimeSpan _guardNetworkConnectionTimeout;
    private int _currentGatewayIndex;
    private readonly FailedLoadRetryGate _retryGate;

    public event EventHandler? GatewaysFetched;
    public event EventHandler? CurrentGatewayChanged;
    int IAppEvent.Weight => 4;
    
    public string[] AllGateways { get; private set; }

    /// <summary>
    /// The index is clamped, e.g. index 5 with 3 gateways gives the last one. An empty list gives
    /// the anycast Authority, which, unlike Host, keeps a non-default port.
    /// </summary>
    public string CurrentGateway => AllGateways.Length == 0
        ? AnycastBaseUri.Authority
        : AllGateways[Math.Min(_currentGatewayIndex, AllGateways.Length - 1)];

    /// <summary>
    /// Built anew from configuration on every read, so an invalid address throws at whichever
    /// caller reads it.
    /// </summary>
    public Uri AnycastBaseUri => new(_appConfig.HttpOptions.MainApiBaseAddress);


    public DataCenterService(
        IAppConfiguration appConfig,
        IWebApiService webApiService,
        ILogger<DataCenterService> logger)
    {
        _appConfig = appConfig;
        _webApiService = webApiService;
        _logger = logger;
        _guardNetworkConnectionTimeout = TimeSpan.FromSeconds(5);
        _retryGate = new FailedLoadRetryGate("API gateways", _logger);
        AllGateways = Array.Empty<string>();
    }

    public Task OnAfterInit()
    {
        return ReloadAvailableGatewaysAsync();
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        if (message.Status != VpnConnectionStatus.Connected)
            return;

        // AnycastBaseUri can throw here; the failure is only logged so that handling the message
        // does not fail.
        try
        {
            // The current gateway is added only for a non-empty list, because otherwise it would
            // be the anycast authority again.
            var hosts = AllGateways.Length == 0
                ? new[] { AnycastBaseUri.Host }
                : new[] { AnycastBaseUri.Host, CurrentGateway };
            DnsWarmUp.Start(hosts);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Could not start DNS warm-up");
        }
    }

    public void Receive(BackendEndpointsReloadRequestedMessage message)
    {
        ReloadAvailableGatewaysAsync().SafeIgnore(_logger);
    }

    public void Receive(NetworkConnectionStatusChangedMessage message)
    {
        // The gate decides from the new connectivity state and past load outcomes whether this
        // change warrants a reload.
        if (!_retryGate.ShouldRetryAfterConnectivityRestored(message.HasInternetAccess))
            return;

        ReloadAvailableGatewaysAsync().SafeIgnore(_logger);
    }

    /// <summary>
    /// On a completed fetch the index resets to the first gateway and both events fire. A null or
    /// empty reply still replaces the list with an empty one but counts as a failed load for the
    /// retry gate. On an exception the previous list and index stay and no event is raised.
    /// </summary>
    public async Task ReloadAvailableGatewaysAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Gives the network up to the five-second guard before fetching; this wait ignores the
            // caller's token.
            await InternetConnectivityChecker.WaitForNetworkAsync(
                _guardNetworkConnectionTimeout,
                CancellationToken.None);
            var gateways = await _webApiService.GetApiGateways(cancellationToken).ConfigureAwait(false);
            _currentGatewayIndex = DefaultCurrentGatewayIndex;
            AllGateways = gateways is { Length: > 0 } ? gateways : [];
            _retryGate.RecordLoadOutcome(AllGateways.Length > 0);
        }

        catch (Exception exception)
        {
            _retryGate.RecordLoadOutcome(false);
            _logger.LogError(exception, "Failed to load API gateways, falling back to the anycast endpoint");
            return;
        }

        GatewaysFetched?.Invoke(this, EventArgs.Empty);
        CurrentGatewayChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns true when rotation wrapped or there is nothing to rotate. With 3 gateways, index 0
    /// moves to 1 and returns false, while index 2 wraps to 0 and returns true. An empty list
    /// returns true and raises no event.
    /// </summary>
    public bool MoveToNextGateway()
    {
        if (AllGateways.Length == 0)
        {
            _currentGatewayIndex = 0;
            return true;
        }

        var candidate = _currentGatewayIndex + 1;
        if (candidate >= AllGateways.Length)
        {
            ResetCurrentGateway();
            return true;
        }

        SetCurrentGateway(candidate);
        return false;
    }

    private void ResetCurrentGateway()
    {
        // Captured before the index changes, so the log shows the transition.
        var previousGateway = CurrentGateway;
        _currentGatewayIndex = 0;
        _logger.LogWarning("Gateways exhausted, reset to the first one: {Previous} → {Current}", previousGateway, CurrentGateway);
        CurrentGatewayChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetCurrentGateway(int index)
    {
        var previousGateway = CurrentGateway;
        _currentGatewayIndex = index;
        _logger.LogWarning("Gateway rotated due to failure: {Previous} → {Current}", previousGateway, CurrentGateway);
        CurrentGatewayChanged?.Invoke(this, EventArgs.Empty);
    }
}
