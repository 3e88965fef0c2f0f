/*
 * Keeps the public client IP current and broadcasts each result as a ClientIPUpdatedMessage.
 * Fetches start at startup and on network address changes only while the VPN is disconnected, on
 * every Connected VPN status, and after a failed fetch once internet access is reported. Each new
 * fetch cancels the previous one's token and waits on a lock, so only the latest request
 * publishes. A failure publishes null and arms the retry flag.
 */
using TordaRen.Common;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.Network;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;

namespace TordaRen.Infrastructure.Services.Network;

/// <summary>
/// Monitors network changes and updates the public client IP
/// </summary>
public sealed partial class ClientIpService :
    IClientIpService, 
    IAfterStartup, 
    IBeforeShutdown,
    IRecipient<VpnConnectionChangedMessage>,
    IRecipient<NetworkConnectionStatusChangedMessage>
{
    public ClientIpService(
        IWebApiService webApiService,
        IMessenger messenger,
        ILogger<ClientIpService> logger)
    {
        _webApiService = webApiService;
        _messenger = messenger;
        _logger = logger;
        _requestLock = new AsyncLock();
        // Source of per-fetch tokens; each fetch cancels the token handed to the one before it.
        _fetchCts = new ExclusiveTokenSource();
    }

    public Task OnAfterStartup()
    {
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

        if (_vpnStatus == VpnConnectionStatus.Disconnected)
        {
            UpdateClientIpAsync().SafeIgnore(_logger, LogLevel.Error);
        }

        return Task.CompletedTask;
    }

    public Task OnBeforeShutdown()
    {
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        return Task.CompletedTask;
    }

    private async Task UpdateClientIpAsync()
    {
        string? ip = null;

        // Cancellation is not caught, so a fetch superseded by a newer one exits here without
        // touching CurrentIp or sending a message.
        try
        {
            ip = await FetchClientIpAsync().ConfigureAwait(false);
            _logger.LogInformation("Updating client IP");
        }

        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to update client IP");
        }

        // Any other failure leaves ip null, which sets the retry flag and publishes a null IP.
        _lastIpFetchFailed = ip is null;
        CurrentIp = ip;

        _messenger.SendOnBackgroundThread(new ClientIPUpdatedMessage(ip));
    }

    private async Task<string> FetchClientIpAsync()
    {
        var token = _fetchCts.CancelAndGetFreshToken();
        // The token also guards the lock wait, so a fetch queued behind another is dropped if a
        // third one starts.
        using var @_ = await _requestLock.LockAsync(token);
        
        return (await _webApiService.GetClientIp(token).ConfigureAwait(false)).IP;
    }

    public void Receive(VpnConnectionChangedMessage message)
    {
        _vpnStatus = message.Status;

        if (message.Status == VpnConnectionStatus.Connected)
        {
            UpdateClientIpAsync().SafeIgnore(_logger, LogLevel.Error);
        }
    }

    /// When previous IP fetch attempt failed, check for Internet access if it's available to attempt fetching again.
    public void Receive(NetworkConnectionStatusChangedMessage message)
    {
        if (_lastIpFetchFailed && message.HasInternetAccess)
        {
            // Cleared before fetching so more internet-access messages during this fetch do not
            // start duplicates; the fetch's own outcome sets it again.
            _lastIpFetchFailed = false;
            UpdateClientIpAsync().SafeIgnore(_logger, LogLevel.Error);
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Address changes are ignored unless the last VPN status was Disconnected.
        if (_vpnStatus != VpnConnectionStatus.Disconnected)
            return;

        UpdateClientIpAsync().SafeIgnore(_logger, LogLevel.Error);
    }
}
